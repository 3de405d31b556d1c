/*
 * Runs the program as a Windows service whose lifecycle callbacks start and stop a Scheduler.
 * OnStart and OnContinue each build a new Scheduler from the shared AutoResetEvent, while OnStop
 * and OnPause stop the current one. Failures during start and stop are logged through Logger
 * instead of being thrown.
 */
using Newtonsoft.Json.Linq;
using System;
using System.ServiceProcess;
using System.Diagnostics;
using System.Threading;
using Newtonsoft.Json;
using System.Timers;
using Logging;

namespace SelbeRia
{
	public class SelbeRia : ServiceBase
	{
		private Scheduler scheduler;
		private AutoResetEvent waiter;
		/// <summary>
		/// Set by every constructor call, so Instance returns the last instance built.
		/// </summary>
		private static SelbeRia _instance;
		
		public static SelbeRia Instance
        {
            get { return SelbeRia._instance; }
            set { SelbeRia._instance = value; }
        }

		public SelbeRia(AutoResetEvent waiter)
		{
			this.waiter = waiter;
			_instance = this;     
		}
		
		protected override void OnStart(string[] args)
		{
			base.OnStart(args);

			try
			{
				this.scheduler = new Scheduler(this.waiter, false);
				this.scheduler.Start();
			}
			catch (Exception ex)
			{
				Logger.Log("Generic", "OnStart", false);
				Logger.Write(ex.Message, false);
				Logger.Write(ex.StackTrace, false);
			}
		}
	
		protected override void OnStop()
		{
			base.OnStop();
			try
			{
				if (this.scheduler != null)
				{
					this.scheduler.Stop();
				}
			}
			catch (Exception ex)
			{
				Logger.Log("Generic", "OnStop", false);
				Logger.Write(ex.Message, false);
				Logger.Write(ex.StackTrace, false);
			}
		}
		/// <summary>
		/// Unlike OnStop, this method does not catch an exception thrown by Stop.
		/// </summary>
		protected override void OnPause()
		{
			base.OnPause();
			
			if (this.scheduler != null)
			{
				this.scheduler.Stop();
			}
		}
		protected override void OnContinue()
		{
			base.OnContinue();
			// Replaces the paused scheduler with a new one instead of restarting it.
			this.scheduler = new Scheduler(this.waiter, false);
			this.scheduler.Start();
		}
	}
}

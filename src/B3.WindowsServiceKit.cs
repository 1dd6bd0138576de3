/*
 * Base classes for a Windows service driven by a timer, and for its installer. A subclass supplies
 * Title and OnTimerTick. The constructor names the service and wires the timer; StartUpShared sets
 * the timer interval and hands the process to the service control manager. OnStart and OnStop
 * start and stop the timer, and each Elapsed event is forwarded to OnTimerTick.
 */
using System.Configuration.Install;
using System.ServiceProcess;
using System.Timers;

namespace B3.WindowsServiceKit
{
	public abstract class CustomWindowsService : ServiceBase
	{
		#region public functions

		public abstract string Title { get; }

		public abstract string RegistryRoot { get; }

		// One minute, until a service works out its own interval.
		public virtual double Interval
		{
			// Value is in milliseconds, as the timer's Interval expects.
			get { return 60000; }
		}

		public void StartUpShared()
		{
			InitShared();
			// Run blocks until the service stops, so InitShared has to come first: the timer takes
			// its interval only there.
			ServiceBase.Run(this);
		}

		#endregion // public functions

		#region private functions

		private Timer mTimer;

		protected Timer Timer
		{
			get { return this.mTimer; }
		}

		protected CustomWindowsService()
		{
			// Title is read from the base constructor, so the subclass override runs before the
			// subclass's constructor body and can't rely on fields set there.
			this.ServiceName = Title;
			// A System.Timers.Timer restarts itself after each tick and raises Elapsed on a
			// thread-pool thread; a slow OnTimerTick can therefore overlap the next tick.
			this.mTimer = new Timer();
			this.mTimer.Elapsed += new ElapsedEventHandler(mTimer_Elapsed);
		}

		protected virtual void InitShared()
		{
			// Interval is read once, here; its value at this moment is what the timer keeps.
			this.mTimer.Interval = Interval;
		}

		protected override void OnStart(string[] args)
		{
			// The overridable hooks hold the timer handling; an override that skips the base call
			// leaves the timer unstarted or still running.
			OnStart1(args);
		}

		protected virtual void OnStart1(string[] args)
		{
			this.mTimer.Start();
		}

		protected override void OnStop()
		{
			OnStop1();
		}

		protected virtual void OnStop1()
		{
			this.mTimer.Stop();
		}

		protected abstract void OnTimerTick(ElapsedEventArgs e);

		private void mTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			OnTimerTick(e);
		}

		protected void AddToEventLog(string message)
		{
			// The service's own EventLog writes to the Application log under the service name as
			// its source.
			this.EventLog.WriteEntry(message);
		}

		#endregion // private functions
	}

	public abstract class CustomWindowsServiceInstaller : Installer
	{
		public abstract string Title { get; }

		protected CustomWindowsServiceInstaller()
		{
			ServiceProcessInstaller processInstaller = new ServiceProcessInstaller();
			processInstaller.Account = ServiceAccount.LocalSystem;
			ServiceInstaller serviceInstaller = new ServiceInstaller();
			// This name has to equal the service's ServiceName, which also comes from Title, for
			// the installed service to match the running one.
			serviceInstaller.ServiceName = Title;
			serviceInstaller.StartType = ServiceStartMode.Automatic;
			this.Installers.Add(processInstaller);
			this.Installers.Add(serviceInstaller);
		}
	}
}

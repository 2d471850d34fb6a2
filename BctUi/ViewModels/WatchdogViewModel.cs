/*
 * Presents the watchdog timer service to the view. Initialize reads whether the watchdog is
 * enabled and, if so, copies its timeout limits and current countdown and announces the changes;
 * otherwise it clears the offered operations. The start, ping and stop methods call the service,
 * and start and stop run Initialize again so the shown state follows the service. IsRunning and
 * ReportedTimeout ask the service on each read and turn service errors into a false or zero
 * result, logged as yellow system messages only while enabled.
 */
using BctCore.DataStructures;
using BctCore.Interfaces;
using BravaRex.Common;
using BravaRex.HardwareServices;
using System;
using System.Collections.ObjectModel;
using System.Linq.Expressions;

namespace BctUi.ViewModels
{
    public class WatchdogViewModel : ViewModelBase<WatchdogViewModel>
    {
        /// <summary>
        /// When this is null, Initialize treats the watchdog as disabled.
        /// </summary>
        IWatchdogService service;

        public WatchdogViewModel() : this( IoC.Resolve<IWatchdogService>() )
        {
        }

        public WatchdogViewModel( IWatchdogService service )
        {
            this.service = service;

            this.OperationItems = new ObservableCollection<OperationItem>();
            // The two start operations allow a timeout to be set; ping and stop do not.
            this.OperationItems.Add( new OperationItem() { Name = "Start/Reload", IsChangeTimeoutEnabled = true } );
            this.OperationItems.Add( new OperationItem() { Name = "Start at Post", IsChangeTimeoutEnabled = true } );
            this.OperationItems.Add( new OperationItem() { Name = "Ping", IsChangeTimeoutEnabled = false } );
            this.OperationItems.Add( new OperationItem() { Name = "Stop", IsChangeTimeoutEnabled = false } );
        }

        public bool Failed { get; protected set; }
        public bool IsEnabled { get; protected set; }

        public bool IsRunning
        {
            get
            {
                try
                {
                    // A disabled watchdog is never queried, so it cannot raise an error here.
                    if( !this.IsEnabled )
                    {
                        return false;
                    }

                    return this.service.IsRunning;
                }
                catch( Exception e )
                {
                    if( this.IsEnabled )
                    {
                        IoC.Resolve<ISystemLog>().LogSystemMessage( StatusType.Yellow, e.Message );
                    }
                    return false;
                }
            }
        }

        public int MaximumTimeout { get; protected set; }
        public int MinimumTimeout { get; protected set; }

        public ObservableCollection<OperationItem> OperationItems { get; private set; }

        public int ReportedTimeout
        {
            get
            {
                try
                {
                    // Truncated to whole seconds, so 59.9 seconds reads as 59.
                    return (int)this.service.CurrentCountdownTime.TotalSeconds;
                }
                catch( Exception e )
                {
                    if( this.IsEnabled )
                    {
                        IoC.Resolve<ISystemLog>().LogSystemMessage( StatusType.Yellow, e.Message );
                    }
                    return 0;
                }
            }
        }

        public int Timeout { get; set; }
        public int TimeoutResolution { get; protected set; }

        public void Initialize()
        {
            try
            {
                try
                {
                    // The enabled state is set first because ReportedTimeout, read below, only
                    // logs errors while enabled.
                    this.IsEnabled = this.service != null && this.service.IsEnabled;

                    if( this.IsEnabled )
                    {
                        this.Failed = this.service.Failed;
                        this.MaximumTimeout = (int)this.service.MaximumTimeoutPeriod.TotalSeconds;
                        this.MinimumTimeout = (int)this.service.MinimumTimeoutPeriod.TotalSeconds;
                        this.TimeoutResolution = (int)this.service.TimeoutResolution.TotalSeconds;
                        // Seeds the editable timeout from the countdown now running.
                        this.Timeout = this.ReportedTimeout;

                        this.NotifyPropertyChanged( x => x.ReportedTimeout );
                        this.NotifyPropertyChanged( x => x.IsRunning );
                        this.NotifyPropertyChanged( x => x.Failed );
                        this.NotifyPropertyChanged( x => x.MaximumTimeout );
                        this.NotifyPropertyChanged( x => x.MinimumTimeout );
                        this.NotifyPropertyChanged( x => x.TimeoutResolution );
                    }
                    else
                    {
                        this.Timeout = 0;
                        // With the watchdog disabled, no operations are offered.
                        this.OperationItems.Clear();
                    }
                }
                catch( Exception e )
                {
                    // Any failure part-way is treated as a disabled watchdog, even if some limits
                    // were already copied.
                    Log.LogError( e + "Exception thrown while initializing Watchdog Timer" );
                    this.IsEnabled = false;
                    this.Timeout = 0;
                    this.OperationItems.Clear();
                    Log.LogInformation( "Watchdog Present = {0}", this.IsEnabled );
                }
            }
            finally
            {
                // Runs on every path, so the view always refreshes the enabled state and timeout.
                this.NotifyPropertyChanged( x => x.IsEnabled );
                this.NotifyPropertyChanged( x => x.Timeout );
            }
        }

        /// <summary>
        /// Service errors are not caught here and reach the caller; Initialize only runs after a
        /// successful call.
        /// </summary>
        public void StartAfterPost( int seconds )
        {
            this.service.StartAtBoot( TimeSpan.FromSeconds( seconds ) );
            this.Initialize();
        }

        /// <summary>
        /// Same as StartAfterPost, but the countdown starts now.
        /// </summary>
        public void StartImmediately( int seconds )
        {
            this.service.Start( TimeSpan.FromSeconds( seconds ) );
            this.Initialize();
        }

        /// <summary>
        /// Ping does not refresh the view state; an error becomes a yellow system message.
        /// </summary>
        public void Ping()
        {
            try
            {
                this.service.Ping();
            }
            catch( Exception e )
            {
                IoC.Resolve<ISystemLog>().LogSystemMessage( StatusType.Yellow, e.Message );
            }
        }

        public void Stop()
        {
            try
            {
                // Initialize runs only after a successful stop.
                this.service.Stop();
                this.Initialize();
            }
            catch( Exception e )
            {
                IoC.Resolve<ISystemLog>().LogSystemMessage( StatusType.Yellow, e.Message );
            }
        }
    }
}

/*
 * Builds the diagnostics shown for the platform. Initialize copies the existing status log
 * entries, reads the processor family, and then checks driver and firmware health, adding one
 * SystemViewMessage per problem found. Services come from IoC in the parameterless constructor or
 * are passed in directly. The IOC BIOS and watchdog driver checks run independently. Tunable
 * controls, the GACI and GDSV ACPI records and the SMI items are examined only when the ACPI
 * driver is loaded, so a missing ACPI driver yields a single message in their place.
 */
using BctCore.DataStructures;
using BctCore.Interfaces;
using BctCore.Models;
using BravaRex.Common;
using BravaRex.HardwareAccess;
using BravaRex.HardwareServices;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace BctUi.ViewModels
{
    public class SystemViewModel : ViewModelBase<SystemViewModel>
    {
        const string ErrorImage = "/Graphics/error.png";

        readonly ISystemLog systemLog;

        readonly IPlatformInformation platformInformation;

        readonly ISystemInitialization systemInitialization;

        readonly ITunableControlsModel tunableControls;

        readonly ISmiModel smiModel;

        // the method didn't exist, or was otherwise missing information
        // meaning that it was NULL/NOT_FOUND within ASL
        const uint MissingAcpiMethod = 0x02;

        // the method returned a package, but the package is malformed, ie: 
        // missing 1 item or more.
        const uint MalformedAcpi = 0x17;

        /// <summary>
        /// Resolves every dependency from the IoC container; the other constructor lets callers
        /// supply them directly.
        /// </summary>
        public SystemViewModel() : this( IoC.Resolve<ISystemLog>(),
                                         IoC.Resolve<IPlatformInformation>(),
                                         IoC.Resolve<ISystemInitialization>(),
                                         IoC.Resolve<ITunableControlsModel>(),
                                         IoC.Resolve<ISmiModel>() )
        {
        }

        public SystemViewModel( ISystemLog log,
                                IPlatformInformation platformInfo,
                                ISystemInitialization systemInit,
                                ITunableControlsModel tunableModel,
                                ISmiModel smi )
        {
            this.smiModel = smi;
            this.tunableControls = tunableModel;
            this.systemInitialization = systemInit;
            this.platformInformation = platformInfo;
            this.systemLog = log;

            // Both lists start empty, and Initialize only adds to them, so calling Initialize
            // again appends the same messages a second time.
            this.SystemMessages = new List<SystemViewMessage>();
            this.StatusMessages = new ObservableCollection<StatusMessage>();
        }

        /// <summary>
        /// A plain List, so items added to it raise no collection-change notification, unlike
        /// StatusMessages.
        /// </summary>
        public List<SystemViewMessage> SystemMessages
        {
            get;
            private set;
        }

        public ObservableCollection<StatusMessage> StatusMessages
        {
            get;
            private set;
        }

        public string ProcessorFamily
        {
            get;
            private set;
        }

        public void Initialize()
        {
            try
            {
                // Any exception while reading or copying the log is logged and does not stop the
                // remaining checks.
                var log = this.systemLog.Messages;
                if( log != null )
                {
                    foreach( var m in log )
                    {
                        this.StatusMessages.Add( m );
                    }
                }
            }
            catch( Exception e )
            {
                Log.LogError( e + "Exception reading system log" );
            }

            try
            {
                // Any exception here, including one from a null platform object, leaves the text
                // "Unknown" instead.
                this.ProcessorFamily = this.platformInformation.ProcessorFamily.ToString();
            }
            catch
            {
                this.ProcessorFamily = "Unknown";
            }

            // Each missing driver adds its own message, and these checks do not depend on each
            // other.
            if( !this.systemInitialization.IocBiosLoaded )
            {
                this.SystemMessages.Add( GetIocBiosFailure() );
            }

            if( !this.systemInitialization.WatchdogLoaded )
            {
                this.SystemMessages.Add( GetWatchdogFailure() );
            }


            // Without the ACPI driver none of the ACPI or SMI checks below run, and only this one
            // message is added.
            if( !this.systemInitialization.AcpiDriverLoaded )
            {
                this.SystemMessages.Add( GetAcpiMissing() ); 
            }
            else
            {
#pragma warning disable 168
                try
                {
                    // Only the count is logged here; any exception from reading the controls is
                    // caught and logged so the ACPI checks still run.
                    if( this.tunableControls.TunableControls != null )
                    {
                        Log.LogInformation( "Num Tunable Controls: " + this.tunableControls.TunableControls.Count );
                    }
                }
                catch( Exception e )
                {
                    Log.LogError( e + "Exception creating tunable controls" );
                }
#pragma warning restore 168

                // A new records model is built and initialized on each call, outside any try
                // block, so an exception from it leaves this method.
                var acpi = new AcpiRecordsModel();
                acpi.Initialize();

                var gaci = new DriverRecord();

                try
                {
                    // Single throws when there is no GACI record or more than one, and the catch
                    // below turns that into a log entry with no user message.
                    gaci = acpi.AcpiRecordList.Single( p => p.MethodName == AcpiMethodCallType.GACI.ToString() );

                    Log.LogInformation( "GACI Call had Status Code: " + gaci.StatusCode + " Error Code: " + gaci.ErrorCode );

                    // Only the two known status codes produce specific messages; any other status
                    // adds nothing here.
                    switch( gaci.StatusCode )
                    {
                        // When GACI() command is executed,
                        //      IF data in variable TCU is not initialized (i.e., is NULL),
                        //          return error
                        //
                        // absence of BIOS or OS setting default value
                        case SystemViewModel.MissingAcpiMethod:
                            this.SystemMessages.Add( GetMissingGaci() );
                            break;

                        // malformed package or an exception thrown in the bios
                        case SystemViewModel.MalformedAcpi:
                            this.SystemMessages.Add( GetMalformedAcpi() );
                            break;
                    }

                    // Checked apart from the status code, so one record can yield both a status
                    // message and this general one.
                    if( gaci.ErrorCode != 0 )
                    {
                        // there was some other bios error, give a generalised error back
                        this.SystemMessages.Add( GetBiosErrorCode( AcpiMethodCallType.GACI.ToString(), gaci.ErrorCode ) );
                    }
                }
                catch( Exception e )
                {
                    Log.LogError( e + "Attempt to lookup driver record for GACI failed" );
                }

                // Unlike GACI, a missing GDSV record is skipped without a log entry, several
                // matches use the first, and no malformed-package message is produced for it.
                if( acpi.AcpiRecordList.Count( p => p.MethodName == AcpiMethodCallType.GDSV.ToString() ) > 0 )
                {
                    var gdsv = acpi.AcpiRecordList.First( p => p.MethodName == AcpiMethodCallType.GDSV.ToString() );

                    Log.LogInformation( "GDSV Call had Status Code: " + gdsv.StatusCode + " Error Code: " + gdsv.ErrorCode );

                    if( gdsv.StatusCode == SystemViewModel.MissingAcpiMethod )
                    {
                        this.SystemMessages.Add( GetMissingGdsv() );
                    }

                    if( gdsv.ErrorCode != 0 )
                    {
                        // there was some other bios error, give a generalised error back
                        this.SystemMessages.Add( GetBiosErrorCode( AcpiMethodCallType.GDSV.ToString(), gdsv.ErrorCode ) );
                    }
                }

                var smi = this.smiModel;

                // check SMI status
                if( smi.SmiItems == null || smi.SmiItems.Count == 0 )
                {
                    this.SystemMessages.Add( new SystemViewMessage()
                    {
                        Title = "No SMI Records Found",
                        Message = "No SMI records could be found, if SMI has been implemented "
                                        + "but doesn't return any controls yet this error will display. check that your SMI address "
                                        + "specified in ACPI tables is correct, or that you've implemented the SMI handlers correct. "
                                        + "See the Raw SMI tab for more information",
                        ImageSource = ErrorImage
                    } );
                }
            }
        }

        /// <summary>
        /// Each builder below returns a new message object, so changing one message leaves the
        /// others as they were.
        /// </summary>
        static SystemViewMessage GetWatchdogFailure()
        {
            return new SystemViewMessage()
            {
                Title = "The Watchdog Driver could not be loaded.",
                Message = "The PCH Watchdog driver was unable to load, this will prevent watchdog functionality from being present.",
                ImageSource = ErrorImage
            };
        }

        static SystemViewMessage GetIocBiosFailure()
        {
            return new SystemViewMessage()
            {
                Title = "The IOC Bios Driver could not be loaded",
                Message = "This will prevent the application from readig MSR's "
                            + "or querying SMI data from the BIOS.",
                ImageSource = ErrorImage
            };
        }

        static SystemViewMessage GetMalformedAcpi()
        {
            return new SystemViewMessage()
            {
                Title = "The ACPI Package was malformed",
                Message = "The Size of the ACPI package returned from the BIOS was not the "
                            + "expected size. "
                            + "Please check all the fields are present.",
                ImageSource = ErrorImage
            };
        }

        static SystemViewMessage GetAcpiMissing()
        {
            return new SystemViewMessage()
            {
                Title = "ACPI Driver could not be loaded",
                Message = "The ACPI Driver installation may in error. "
                            + "This can be caused by missing device ID: PNP0C02, "
                            + "or missing  device ID: INT3394. These can be checked "
                            + "in Windows Device Manager.",
                ImageSource = ErrorImage
            };
        }

        static SystemViewMessage GetMissingGdsv()
        {
            return GetMissingMethod( AcpiMethodCallType.GDSV.ToString() );
        }

        static SystemViewMessage GetMissingGaci()
        {
            return GetMissingMethod( AcpiMethodCallType.GACI.ToString() );
        }

        /// <summary>
        /// Shared by the GACI and GDSV builders, which only supply the method name for the title
        /// and text.
        /// </summary>
        static SystemViewMessage GetMissingMethod( string methodName )
        {
            return new SystemViewMessage()
            {
                Title = methodName + " Method was not found in ACPI",
                Message = "An attempt to query the " + methodName + " function resulted "
                            + "in error code 0xC0000034 (OBJ_NAME_NOT_FOUND) indicating "
                            + "the method has not been implemented in ASL.",
                ImageSource = ErrorImage
            };
        }

        /// <summary>
        /// The code is joined into the text in decimal, so an error code of 23 reads as "a BIOS
        /// error code of 23".
        /// </summary>
        static SystemViewMessage GetBiosErrorCode( string methodName, uint errorCode )
        {
            return new SystemViewMessage()
            {
                Title = methodName + " Method returned a BIOS error code",
                Message = "A call to method " + methodName + " returned "
                            + "a BIOS error code of " + errorCode + ". Some or all "
                            + "of the information returned by this method may be invalid "
                            + "as a result.",
                ImageSource = ErrorImage
            };
        }
    }
}

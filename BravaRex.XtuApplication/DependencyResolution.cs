namespace BravaRex.XtuApplication
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Unity;
    using BravaRex.Common;
    using BravaRex.HardwareAccessInterfaces;
    using BravaRex.HardwareAccess;

    /// <summary>
    /// DependencyResolution is an implementation of IDependencyResolution.  It takes in the current tuning state
    /// and proposal and indicates what other changes have to be made that are not part of the proposal.
    /// </summary>
    internal class DependencyResolution : IDependencyResolution
    {
        /// <summary>
        /// The resolvers run in this order, and later ones overwrite what earlier ones proposed.
        /// TurboRatios runs first, so TurboEnable can still reset the ratios to default when turbo
        /// ends up off. Each Lock resolver runs before its Enable resolver, so a limit enable the
        /// lock has reset to default is then checked by the Enable step.
        /// SandybridgePackageShortEnable runs before SandybridgeTdpWritable, so the package reset
        /// there is applied last.
        /// </summary>
        private List<System.Action<IEnumerable<ProposableTuningControl>, IEnumerable<TuningProposal>, IPlatformInformation>> dependencyResolvers = new List<System.Action<IEnumerable<ProposableTuningControl>, IEnumerable<TuningProposal>, IPlatformInformation>>() 
        { 
            TurboRatios, 
            TurboEnable,
            TurboVoltageOverride,
            SandybridgeIACoreLock, 
            SandybridgeIACoreEnable,
            SandybridgeGfxCoreLock,
            SandybridgeGfxCoreEnable,
            SandybridgePackageShortEnable, 
            SandybridgeTdpWritable,
            NehalemTdcEnable,
            NehalemTdpEnable
        };

        /// <summary>
        /// Values used in depencyResolver Actions that depend on On/Off controls. 
        /// EnabledValue represents "On" and DisabledValue represents "Off"
        /// </summary>
        private const decimal EnabledValue = 1.0M;
        /// <summary>
        /// A proposed value is treated as "On" only when it equals exactly 1.0M, and as "Off" only
        /// when it equals exactly 0.0M. Any other value is neither.
        /// </summary>
        private const decimal DisabledValue = 0.0M;

        /// <summary>
        /// Turbo ratios that would be disabled if turbo were to be disabled
        /// </summary>
        private static uint[] turboDependentItems = new uint[]
        {
            (uint)TuningControlId.Core0TurboBoost,
            (uint)TuningControlId.Core1TurboBoost,
            (uint)TuningControlId.Core2TurboBoost,
            (uint)TuningControlId.Core3TurboBoost,
            (uint)TuningControlId.Core4TurboBoost,
            (uint)TuningControlId.Core5TurboBoost,
            (uint)TuningControlId.NehalemTdc,
            (uint)TuningControlId.NehalemTdp,
            (uint)TuningControlId.NehalemPowerLimitOneEnable,
            (uint)TuningControlId.CoreTurboVoltage,
            (uint)TuningControlId.UncoreTurboVoltage,
            (uint)TuningControlId.SandybridgePackageLongLimit,
            (uint)TuningControlId.SandybridgePackageShortLimit,
            (uint)TuningControlId.NehalemTurboVoltageOffset,
            (uint)TuningControlId.SandybridgePackageShortTime,
            (uint)TuningControlId.SandybridgePackagePowerLimitEnable,
            (uint)TuningControlId.SandybridgePackageShortTermLimitEnable
        };

        /// <summary>
        /// Turbo ratio controls that have an order requirement.  The enforceRatioArray iterates through
        /// the array removing ratio values that wouldn't be possible if these controls were one value
        /// </summary>
        private static uint[] turboCoreRatios = new uint[]
            {
                (uint)TuningControlId.Core0TurboBoost,
                (uint)TuningControlId.Core1TurboBoost,
                (uint)TuningControlId.Core2TurboBoost,
                (uint)TuningControlId.Core3TurboBoost,
                (uint)TuningControlId.Core4TurboBoost,
                (uint)TuningControlId.Core5TurboBoost
            };

        /// <summary>
        /// MSR reads happen by caching the value at the time the dependency resolver is created
        /// because some resolvers are only called when specific controls in the tuning state
        /// are changed and MSR accesses are relatively expensive.
        /// </summary>
        private static ulong pkgLockValue;

        /// <summary>
        /// MSR reads happen by caching the value at the time the dependency resolver is created
        /// because some resolvers are only called when specific controls in the tuning state
        /// are changed and MSR accesses are relatively expensive.
        /// </summary>
        private static ulong nhmTdpEnable;

        /// <summary>
        /// MSR reads happen by caching the value at the time the dependency resolver is created
        /// because some resolvers are only called when specific controls in the tuning state
        /// are changed and MSR accesses are relatively expensive.
        /// </summary>
        private static ulong nhmTdcEnable;

        /// <summary>
        /// IPlatformInformation is assigned in the unity resolution and then copied to the individually
        /// defined actions.
        /// </summary>
        private IPlatformInformation platformInformation;

        /// <summary>
        /// Constructs the depencency resolution object
        /// </summary>
        public DependencyResolution(IPlatformInformation platformInformation, IMsrAccess msrAccess)
        {
            // Both dependencies must be present because the constructor reads the registers right
            // away.
            Contract.Assert(platformInformation != null, "platformInformation must not be null");
            Contract.Assert(msrAccess != null, "msrAccess must not be null");

            this.platformInformation = platformInformation;
            // These fields are static, so each new instance overwrites the values cached by
            // earlier instances. All resolvers then work from the register state at the last
            // construction, not from live reads.
            pkgLockValue = msrAccess.ReadMsr(MsrFieldId.PACKAGE_SHORT_TERM_POWER_LIMITS_ENABLED);
            nhmTdcEnable = msrAccess.ReadMsr(MsrFieldId.TDC_LIMIT_ENABLE);
            nhmTdpEnable = msrAccess.ReadMsr(MsrFieldId.TDP_LIMIT_ENABLE);
        }

        /// <summary>
        /// Resolve dependencies based on the current control state and a proposal.  The set
        /// of dependencies it returns contain controlId, value and enabled/disabled fields.
        /// </summary>
        public IEnumerable<DependencyItem> ResolveDependencies(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal)
        {
            List<DependencyItem> dependencyItems = new List<DependencyItem>();

            // Copy the tuning state - each of the dependency resolution steps below modifies the array.  By making 
            // a copy we have a reference we can compare against to see which items are different and get them reset
            // to their correct state from the proposal before handing them off to get applied.
            List<ProposableTuningControl> comparableTuningState = tuningState.Select(v => CopyComparableTuningControls(v)).ToList();

            // The dependency resolution code may modify some of these values (i.e. set them default and/or not enabled)
            // so we first make the state enabled (changes by the user should always be considered enabled) and then
            // we assume it's enabled when we make the comparison.
            SetAllEnabled(tuningState);

            // The resolvers change tuningState in place. Because of that, tuningState must be a
            // materialised collection, not a lazily built sequence. A query that yields fresh
            // objects on each enumeration would lose every change.
            dependencyResolvers.ForEach(resolver => resolver(tuningState, tuningProposal, platformInformation));

            foreach (ProposableTuningControl originalControl in comparableTuningState)
            {
                // SingleOrDefault throws if two controls share a ControlId, so the tuning state
                // must hold at most one entry per control.
                ProposableTuningControl dependentTuningControl = tuningState.SingleOrDefault(v => v.ControlId == originalControl.ControlId);

                // Only controls whose proposed value or enabled flag differs from the snapshot are
                // reported. Changes to RebootRequired or Settable alone do not produce a
                // DependencyItem.
                if (dependentTuningControl != null && 
                    (dependentTuningControl.Proposed != originalControl.Proposed ||
                     dependentTuningControl.Enabled != originalControl.Enabled))
                {
                    // The value reported is the one the resolvers settled on, not the value in the
                    // proposal.
                    dependencyItems.Add(new DependencyItem() { ControlId = dependentTuningControl.ControlId, Value = dependentTuningControl.Proposed, Enabled = dependentTuningControl.Enabled });
                }
            }

            return dependencyItems;
        }

        /// <summary>
        /// Make a copy of ProposableTuningControl, omit the deviceid and category
        /// because even changing them to the same value they are effectively being
        /// changed
        /// </summary>
        /// <param name="control"></param>
        /// <returns></returns>
        internal static ProposableTuningControl CopyComparableTuningControls(ProposableTuningControl control)
        {
            // RebootRequired is not copied either. The copy exists only to compare Proposed and
            // Enabled later.
            return new ProposableTuningControl()
            {
                ControlId = control.ControlId,
                Default = control.Default,
                Proposed = control.Proposed,
                Enabled = control.Enabled,
                Settable = control.Settable
            };
        }

        /// <summary>
        /// Set all items in the tuningState enabled - this was necessary because the resolution
        /// code can disable previously set items (i.e. verify code sets package volt head room
        /// to 'off' if it's set to a non-zero value.  The user could not see this change because
        /// it's only updated within the tuning state.
        /// </summary>
        /// <param name="tuningState"></param>
        internal static void SetAllEnabled(IEnumerable<ProposableTuningControl> tuningState)
        {
            // This mutates the caller's objects. Any Enabled flag the caller had set to false is
            // lost, even on controls that no resolver touches.
            foreach (ProposableTuningControl control in tuningState)
            {
                 // Changes by the user should always be enabled
                control.Enabled = true;
            }
        }

        /// <summary>
        /// Brute force proposal - force the control to the value provided and mark it as
        /// disabled so it cannot be changed.
        /// </summary>
        /// <param name="tuningState"></param>
        /// <param name="controlId"></param>
        /// <param name="newValue"></param>
        internal static void SetDisabled(IEnumerable<ProposableTuningControl> tuningState, uint controlId, decimal newValue)
        {
            // A control that is not in the tuning state is silently skipped. This lets resolvers
            // name controls that a given platform does not expose.
            ProposableTuningControl tuningItem = tuningState.SingleOrDefault(v => v.ControlId == controlId);

            if (tuningItem != null)
            {
                tuningItem.Proposed = newValue;
                tuningItem.Enabled = false;
            }
        }

        /// <summary>
        /// Set all of the controls provided in the array to their default value and mark
        /// it as disabled.
        /// </summary>
        /// <param name="tuningState"></param>
        /// <param name="controlIds"></param>
        internal static void SetDisabledDefault(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<uint> controlIds)
        {
            foreach (uint controlId in controlIds)
            {
                SetDisabledDefault(tuningState, controlId);
            }
        }

        /// <summary>
        /// Set the provided control the it's default value and mark it as disabled.
        /// </summary>
        /// <param name="tuningState"></param>
        /// <param name="controlId"></param>
        internal static void SetDisabledDefault(IEnumerable<ProposableTuningControl> tuningState, uint controlId)
        {
            // Proposed takes Default, so a control already at its default is reported only if its
            // enabled flag changes.
            ProposableTuningControl tuningItem = tuningState.SingleOrDefault(v => v.ControlId == controlId);

            if (tuningItem != null)
            {
                tuningItem.Proposed = tuningItem.Default;
                tuningItem.Enabled = false;
            }
        }

        /// <summary>
        /// Set all controls in the array to a value of RebootRequired
        /// </summary>
        /// <param name="tuningState"></param>
        /// <param name="controlIds"></param>
        /// <param name="newValue"></param>
        internal static void SetRebootRequired(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<uint> controlIds, bool newValue)
        {
            foreach (uint controlId in controlIds)
            {
                SetRebootRequired(tuningState, controlId, newValue);
            }
        }

        /// <summary>
        /// Set the provided control to a value of RebootRequired
        /// </summary>
        /// <param name="tuningState"></param>
        /// <param name="controlId"></param>
        /// <param name="newValue"></param>
        internal static void SetRebootRequired(IEnumerable<ProposableTuningControl> tuningState, uint controlId, bool newValue)
        {
            // A missing control is ignored, as in SetDisabled.
            ProposableTuningControl tuningItem = tuningState.SingleOrDefault(v => v.ControlId == controlId);

            if (tuningItem != null)
            {
                tuningItem.RebootRequired = newValue;
            }
        }

        /// <summary>
        /// Create a new array of the turbo ratios.  This is done because the enforceRatioArray
        /// function requires the new value sto be different (otherwise it doesn't propagate the
        /// protection all the way up the array)
        /// </summary>
        /// <param name="tuningState"></param>
        /// <returns></returns>
        internal static decimal[] PopulateRatioArray(IEnumerable<ProposableTuningControl> tuningState)
        {
            // The slots follow the order of turboCoreRatios, so index 0 is Core0TurboBoost.
            decimal[] returnArray = new decimal[turboCoreRatios.Length];

            int ratioCount = 0;
            // Copy the turbo ratios into an array
            for (ratioCount = 0; ratioCount < turboCoreRatios.Length; ratioCount++)
            {
                ProposableTuningControl item = tuningState.SingleOrDefault(v => v.ControlId == turboCoreRatios[ratioCount]);

                if (item == null)
                {
                    // Copying stops at the first missing core ratio, so the result is a contiguous
                    // prefix. If Core2 is absent, only Core0 and Core1 are returned, even when
                    // Core3 is present.
                    break;
                }

                returnArray[ratioCount] = item.Proposed;
            }

            // Copy 
            decimal[] trimmedArray = new decimal[ratioCount];

            // The trimmed length is the number of ratios found, from 0 up to 6.
            for (int cnt = 0; cnt < ratioCount; cnt++)
            {
                trimmedArray[cnt] = returnArray[cnt];
            }

            return trimmedArray;
        }

        /// <summary>
        /// Apply the controls in the turbo ratio array to the tuning state
        /// </summary>
        /// <param name="tuningState"></param>
        internal static void ProposeRatioArray(IEnumerable<ProposableTuningControl> tuningState, decimal[] ratioArray)
        {
            for (int i = 0; i < ratioArray.Length; i++)
            {
                // Index i maps back to turboCoreRatios[i], which only holds because
                // PopulateRatioArray built the array as a prefix in that same order.
                ProposableTuningControl item = tuningState.SingleOrDefault(v => v.ControlId == turboCoreRatios[i]);

                if (item != null)
                {
                    item.Proposed = ratioArray[i];
                }
            }
        }

        /// <summary>
        /// Any control with a lower index must have a higher or equal value.  After the proposed control
        /// change has been made so we know which control index to start at, simply make sure that each lower
        /// control has a higher (or equal if equality would have occurred) value as its "higher" brother.
        /// </summary>
        /// <param name="ratioArray"></param>
        /// <param name="lowestProposed"></param>
        /// <returns>true if the array was changed</returns>
        internal static bool EnforceRatioArray(decimal[] ratioArray, uint lowestProposed)
        {
            // An empty array or a single ratio has no ordering to enforce.
            if (ratioArray.Length < 2)
            {
                return false;
            }

            bool arrayChanged = false;
            
            // Go lower in the array making sure that all controls with a lower index
            // have a greater (or at least equal) value
            for (uint cnt = lowestProposed; cnt > 0; cnt--)
            {
                // This walks downward from the changed index and raises each earlier ratio to at
                // least its neighbour. Example: [40, 38, 36, 34] with index 2 set to 39 becomes
                // [40, 39, 39, 34].
                if (ratioArray[cnt - 1] < ratioArray[cnt])
                {
                    ratioArray[cnt - 1] = ratioArray[cnt];
                    arrayChanged = true;
                }
            }

            // Go higher in the ratio array making sure that all controls with a higher index
            // have a lower
            for (uint cnt = lowestProposed; cnt < ratioArray.Length - 1; cnt++)
            {
                // This walks upward from the same index and caps each later ratio at its
                // neighbour. Continuing the example, 34 is not above 39, so the result stays [40,
                // 39, 39, 34]. lowestProposed must be below the array length, or the first access
                // is out of range.
                if (ratioArray[cnt + 1] > ratioArray[cnt])
                {
                    ratioArray[cnt + 1] = ratioArray[cnt];
                    arrayChanged = true;
                }
            }

            return arrayChanged;
        }

        /// <summary>
        /// When a turbo voltage override differs from its default, the turbo voltage offset control
        /// is reset to default and locked.
        /// </summary>
        internal static void TurboVoltageOverride(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInformation)
        {
            ProposableTuningControl tuningItem = tuningState.SingleOrDefault(v => v.ControlId == (uint)TuningControlId.OverrideTurboVoltage);

            if (tuningItem == null)
            {
                return;
            }

            // The check compares against Default, not a fixed On value, so any non-default
            // override locks the offset.
            if (tuningItem.Proposed != tuningItem.Default)
            {
                SetDisabledDefault(tuningState, (uint)TuningControlId.NehalemTurboVoltageOffset);
            }
        }

        /// <summary>
        /// Nehalem has turbo power and current limit override controls.  These cntrols are imple OS container
        /// only, not hardware based and so changing the value will have no effect as the tuning state will
        /// NOT propagate to the hardware.  The only way to make these controls work if the user is to separately
        /// set the turbo power limit enable via msr.  As such, if this register reads as 0, we disable and set 
        /// the controls dependent on that enable.
        /// </summary>
        /// <param name="tuningState"></param>
        /// <param name="uint"></param>
        internal static void NehalemTdpEnable(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInformation)
        {
            uint[] itemsToDisable = new uint[]
            {
                (uint)TuningControlId.NehalemTdp
            };

            // This uses the register value cached at construction. Changing a proposal cannot lift
            // this restriction until a new instance rereads the register.
            if (nhmTdpEnable == 0)
            {
                SetDisabledDefault(tuningState, itemsToDisable);
            }
        }

        /// <summary>
        /// Nehalem has turbo power and current limit override controls.  These cntrols are imple OS container
        /// only, not hardware based and so changing the value will have no effect as the tuning state will
        /// NOT propagate to the hardware.  The only way to make these controls work if the user is to separately
        /// set the turbo current limit enable via msr or via the other control in this OS container, the
        /// custom package/core override power turbo power limit 1.  As such, if the TDC enable and/or the
        /// TDP "0" value disable the TDC.
        /// </summary>
        /// <param name="tuningState"></param>
        /// <param name="uint"></param>
        internal static void NehalemTdcEnable(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInformation)
        {
            uint[] itemsToDisable = new uint[]
            {
                (uint) TuningControlId.NehalemTdc
            };

            // The power limit one control, when present, takes priority over the cached TDC
            // register.
            ProposableTuningControl tuningItem = tuningState.SingleOrDefault(v => v.ControlId == (uint)TuningControlId.NehalemPowerLimitOneEnable);

            bool disableTdc = false;

            // If the power limit control is part of the tuning state and it's 0 (off) then regardless of 
            // the registry enable of TDC, disable the TDC control
            if (tuningItem != null)
            {
                // Only an exact 0.0M disables TDC here. Any other proposed value leaves TDC alone,
                // even if the TDC register reads 0.
                disableTdc = tuningItem.Proposed == DisabledValue;
            }
            // If the power limit control isn't part of the tuning state (i.e. this is an intitial update)
            // then look at the Tdc hardware enable control
            else if (nhmTdcEnable == 0)
            {
                // The register fallback applies only when the power limit control is absent from
                // the tuning state.
                disableTdc = true;
            }

            // If we need to disable the control, make it so
            if (disableTdc)
            {
                SetDisabledDefault(tuningState, itemsToDisable);
            }
        }

        /// <summary>
        /// Sandybridge overclocking control - to set this, the package turbo power limit one
        /// has to be enabled via MSR.  This function makes this change as part of the dependency
        /// resolution.
        /// </summary>
        /// <param name="tuningState"></param>
        /// <param name="uint"></param>
        internal static void SandybridgeGfxCoreLock(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInformation)
        {
            uint[] itemsToDisable = new uint[]
            {
                (uint) TuningControlId.SandybridgeGfxCoreLimitEnable,
                (uint) TuningControlId.SandybridgeGfxCoreLim
            };

            // Only a lock value of exactly 1.0M takes effect here. The limit enable and the limit
            // are then reset to default and locked.
            ProposableTuningControl tuningItem = tuningState.SingleOrDefault(v => v.ControlId == (uint) TuningControlId.SandybridgeGfxCoreVidLockEnable);

            if ((tuningItem != null) && 
                (tuningItem.Proposed == EnabledValue))
            {
                SetDisabledDefault(tuningState, itemsToDisable);
            }
        }

        /// <summary>
        /// Enforce that if the gfx core vid lock is disabled (i.e. value = 0) the dependent controls are disabled.
        /// </summary>
        /// <param name="tuningState"></param>
        /// <param name="uint"></param>
        internal static void SandybridgeGfxCoreEnable(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInformation)
        {
            uint[] itemsToDisable = new uint[]
            {
                (uint) TuningControlId.SandybridgeGfxCoreLim
            };

            // This reads the limit enable after SandybridgeGfxCoreLock may have reset it to its
            // default. The limit is therefore also locked when that default is 0.
            ProposableTuningControl tuningItem = tuningState.SingleOrDefault(v => v.ControlId == (uint) TuningControlId.SandybridgeGfxCoreLimitEnable);

            if ((tuningItem != null) &&
                (tuningItem.Proposed == DisabledValue))
            {
                SetDisabledDefault(tuningState, itemsToDisable);
            }
        }

        /// <summary>
        /// Sandybridge overclocking control - to set this, the package turbo power limit one
        /// has to be enabled via MSR.  This function makes this change as part of the dependency
        /// resolution.
        /// </summary>
        /// <param name="tuningState"></param>
        /// <param name="uint"></param>
        internal static void SandybridgeIACoreLock(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInformation)
        {
            uint[] itemsToDisable = new uint[]
            {
                (uint) TuningControlId.SandybridgeIaCoreLimitEnable,
                (uint) TuningControlId.SandybridgeIaCoreLim
            };

            // This follows the same rule as the graphics core lock, applied to the IA core
            // controls.
            ProposableTuningControl tuningItem = tuningState.SingleOrDefault(v => v.ControlId == (uint) TuningControlId.SandybridgeIaCoreVidLockEnable);

            // If the control is present and enabled to a value of 1
            if ((tuningItem != null) &&
                (tuningItem.Proposed == EnabledValue))
            {
                SetDisabledDefault(tuningState, itemsToDisable);
            }
        }

        /// <summary>
        /// Enforce that if the ia core vid lock is disabled (i.e. value = 0) the dependent controls are disabled.
        /// </summary>
        /// <param name="tuningState"></param>
        /// <param name="uint"></param>
        internal static void SandybridgeIACoreEnable(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInformation)
        {
            uint[] itemsToDisable = new uint[]
            {
                (uint) TuningControlId.SandybridgeIaCoreLim
            };

            // This depends on SandybridgeIACoreLock running first, as the resolver list ensures.
            ProposableTuningControl tuningItem = tuningState.SingleOrDefault(v => v.ControlId == (uint) TuningControlId.SandybridgeIaCoreLimitEnable);

            // If the control is present and disabled to a value of 0
            if ((tuningItem != null) &&
                (tuningItem.Proposed == DisabledValue))
            {
                SetDisabledDefault(tuningState, itemsToDisable);
            }
        }

        /// <summary>
        /// Sandybridge overclocking control - to set this, the package turbo or short power limit one
        /// has to be enabled via MSR.  This function makes this change as part of the dependency
        /// resolution.
        /// </summary>
        /// <param name="tuningState"></param>
        /// <param name="ratioArray"></param>
        internal static void SandybridgePackageShortEnable(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInformation)
        {
            uint[] itemsToDisable = new uint[]
            {
                (uint) TuningControlId.SandybridgePackageShortLimit,
                (uint) TuningControlId.SandybridgePackageShortTime
            };

            // When short-term limiting is off, the short-term limit and its time window are reset
            // to default and locked.
            ProposableTuningControl tuningItem = tuningState.SingleOrDefault(v => v.ControlId == (uint) TuningControlId.SandybridgePackageShortTermLimitEnable);

            // If the control is present and disabled to a value of 0
            if ((tuningItem != null) &&
                (tuningItem.Proposed == DisabledValue))
            {
                SetDisabledDefault(tuningState, itemsToDisable);
            }
        }

        /// <summary>
        /// Sandybridge overclocking control - to set this, the package turbo package limit hardware
        /// enable has to be on.  Note that we set the reboot required bit on all the items that it impacts because
        /// the user cannot exercise these controls "live" and they have to reboot, change the BIOS setting and then
        /// reboot again to see the benefit (boot processing) and to actually run with the controls set.
        /// </summary>
        /// <param name="tuningState"></param>
        /// <param name="ratioArray"></param>
        internal static void SandybridgeTdpWritable(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInformation)
        {
            uint[] itemsToDisable = new uint[]
            {
                (uint)TuningControlId.SandybridgePackageShortTermLimitEnable,
                (uint)TuningControlId.SandybridgePackageShortLimit,
                (uint)TuningControlId.SandybridgePackageShortTime,
                (uint)TuningControlId.SandybridgePackageLongLimit,
                (uint)TuningControlId.SandybridgePackagePowerLimitEnable
            };

            // When the TDP control is present, its Active value decides the lock. The cached
            // register value is used only when the control is absent.
            ProposableTuningControl tuningItem = tuningState.SingleOrDefault(v => v.ControlId == (uint)TuningControlId.SandybridgePackageTdp);

            bool isLocked = false;

            // If the control is there, use it - it reflects the current power limit UI state
            if (tuningItem != null)
            {
                // Value of 1 means the control is active
                isLocked = tuningItem.Active == EnabledValue;
            }
            // There is no control - instead look to MSR
            else
            {
                // Value is non-zero meaning it's locked/not writable
                if (pkgLockValue > 0)
                {
                    // With no TDP control there is nothing to set a reboot flag on. The dependent
                    // package controls are simply locked, and execution falls through to the path
                    // that clears RebootRequired.
                    isLocked = true;

                    // If the package volt hardware is locked, lets make sure that all
                    // of the dependent resolutions are disabled
                    SetDisabledDefault(tuningState, itemsToDisable);
                }
            }

            // This branch runs only when the TDP control is present and active. Every dependent
            // package control is flagged as needing a reboot.
            if (isLocked && (tuningItem != null))
            {
                // Reboot required
                SetRebootRequired(tuningState, itemsToDisable, true);

                foreach (uint control in itemsToDisable)
                {
                    ProposableTuningControl dependentItem = tuningState.SingleOrDefault(v => v.ControlId == control);

                    // If any dependent control is proposed away from its active value, the TDP
                    // control itself is proposed to 0 and made settable. The loop exits at the
                    // first mismatch.
                    if ((dependentItem != null) &&
                        (dependentItem.Proposed != dependentItem.Active))
                    {
                        // Force item disable
                        tuningItem.Proposed = DisabledValue;
                        // Returning here skips the path that marks the TDP control as not
                        // settable.
                        tuningItem.Settable = true;
                        return;
                    }
                }

                return;
            }

            // Reboot not required
            SetRebootRequired(tuningState, itemsToDisable, false);

            // If the control is present, mark it as not settable
            if (tuningItem != null)
            {
                // When not locked, the TDP control cannot be set directly, and its dependents do
                // not need a reboot.
                tuningItem.Settable = false;
            }
        }

        /// <summary>
        /// Controls have a dependency relationship because a lower control index cannot have a higher value than
        /// a later control.  As such some logic is the PopulateRatioArray, ProposeRatioArray, EnforceRatioArray
        /// are used to enforce that requirement.
        /// </summary>
        /// <param name="tuningState"></param>
        /// <param name="ratioArray"></param>
        internal static void TurboRatios(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInformation)
        {
            // The ordering is enforced on the proposed values, which already include the current
            // proposal.
            decimal[] ratioArray = PopulateRatioArray(tuningState);
            // This query is lazy. It runs again each time Count and Min are called.
            IEnumerable<uint> proposedTurboChanges = tuningProposal.Where(v => turboCoreRatios.Contains(v.ControlId)).Select(s => s.ControlId);
            uint lowestProposalIndex = 0;

            if (proposedTurboChanges.Count() > 0)
            {
                // This uses the position of the smallest proposed ControlId among the core ratios.
                // With no ratio in the proposal, enforcement starts from index 0 and only caps
                // later ratios to earlier ones.
                lowestProposalIndex = (uint)turboCoreRatios.ToList().IndexOf(proposedTurboChanges.Min());
            }

            // Controls are written back only when something changed, so untouched ratios never
            // show up as dependency changes.
            if (EnforceRatioArray(ratioArray, lowestProposalIndex))
            {
                ProposeRatioArray(tuningState, ratioArray);
            }
        }

        /// <summary>
        /// Enforce the system agent ratio minimum based on a reference clock type.  
        /// </summary>
        /// <param name="uncoreMultiplier"></param>
        /// <param name="memoryMultiplier"></param>
        /// <param name="useMemoryMultiplier"></param>
        /// <param name="processorModel"></param>
        internal static void EnforceUncoreToMemoryMultiplierRatio(ProposableTuningControl uncoreMultiplier, ProposableTuningControl memoryMultiplier, bool useMemoryMultiplier, ProcessorModel processorModel)
        {
            // Other processor models keep a ratio of 1.0, which means the uncore multiplier only
            // needs to be at least the memory multiplier.
            decimal minimumMemoryRatio = 1.0M;

            switch (processorModel)
            {
                case ProcessorModel.Nehalem:
                    minimumMemoryRatio = 2.0M;
                    break;
                case ProcessorModel.Asgard:
                case ProcessorModel.AsgardEP:
                case ProcessorModel.AsgardXE:
                    minimumMemoryRatio = 1.5M;
                    break;
            }

            // The side that was not just changed is the one adjusted. Example for Nehalem: with
            // memory at 8, uncore is raised to at least 16.
            if (useMemoryMultiplier)
            {
                // Use the memory multiplier and apply it to the uncore multiplier.  If the uncore multiplier is
                // less than the computed value default it.
                decimal minimumUncoreRatio = memoryMultiplier.Proposed * minimumMemoryRatio;

                if (uncoreMultiplier.Proposed < minimumUncoreRatio)
                {
                    // This is being done directly v. through the proposal queue so that the tuningState
                    // is what is expected (and not what would be applied through the proposal process
                    uncoreMultiplier.Proposed = minimumUncoreRatio;
                }
            }
            else
            {
                // Use the uncore multiplier times the inverse of the ratio to give the required
                // memory multiplier adjustment.  If the memory multiplier is greater than the computed value
                // default it.
                decimal maximumMemoryRatio = uncoreMultiplier.Proposed * (1.0M / minimumMemoryRatio);

                if (memoryMultiplier.Proposed > maximumMemoryRatio)
                {
                    // This is being done directly v. through the proposal queue so that the tuningState
                    // is what is expected (and not what would be applied through the proposal process
                    memoryMultiplier.Proposed = maximumMemoryRatio;
                }
            }
        }

        /// <summary>
        /// Resolution requirement for uncore/system agent to memory multiplier.  This requirement must prevent the user
        /// from having a system agent multiplier lower than a specific percentage of the host bus clock provided in the
        /// reference clock (which will always be in effect as we cannot change the reference clock at runtime) and the
        /// relationship between them and the reference clock and the memory multiplier.
        /// </summary>
        /// <param name="tuningState"></param>
        /// <param name="tuningProposal"></param>
        /// <param name="platformInformation"></param>
        internal static void UncoreToMemoryMultiplier(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInformation)
        {
            // Locate the controls
            ProposableTuningControl uncoreMultiplier = tuningState.SingleOrDefault(v => v.ControlId == (uint)TuningControlId.CurrentBclkToUncoreMultiplierMapping);
            // Both controls must be present, or nothing is enforced.
            ProposableTuningControl memoryMultiplier = tuningState.SingleOrDefault(v => v.ControlId == (uint)TuningControlId.MemoryClockToBclkRatioDy0);

            // Stop if we don't have the control values.
            if (uncoreMultiplier == null || memoryMultiplier == null)
            {
                return;
            }

            // The latest proposal touching either control decides which one the user is steering.
            // If the uncore multiplier was changed last, memory is capped. Otherwise uncore is
            // raised.
            bool inMemoryState = tuningProposal.LastOrDefault(v => v.ControlId == (uint)TuningControlId.CurrentBclkToUncoreMultiplierMapping || v.ControlId == (uint)TuningControlId.MemoryClockToBclkRatioDy0).ControlId == (uint)TuningControlId.CurrentBclkToUncoreMultiplierMapping;

            if (inMemoryState)
            {
                EnforceUncoreToMemoryMultiplierRatio(uncoreMultiplier, memoryMultiplier, false, platformInformation.ProcessorModel);
            }
            else
            {
                EnforceUncoreToMemoryMultiplierRatio(uncoreMultiplier, memoryMultiplier, true, platformInformation.ProcessorModel);
            }
        }

        /// <summary>
        /// Enforces that if the runtime for TurboBoost is disabled (i.e. turbo EnableAll register bit is off) then
        /// all other turbo related controls are also disabled and marked as such.
        /// </summary>
        /// <param name="tuningState"></param>
        /// <param name="tuningProposal"></param>
        /// <param name="platformInformation"></param>
        internal static void TurboEnable(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInformation)
        {
            ProposableTuningControl turboControl = tuningState.SingleOrDefault(v => v.ControlId == (uint)TuningControlId.CoreTurboBoostEnable);
            ProposableTuningControl eistControl = tuningState.SingleOrDefault(v => v.ControlId == (uint) TuningControlId.EistControl);
            // The platform values are only the fallback. A proposed control, when present,
            // overrides them.
            bool isTurboEnabled = platformInformation.TurboIsEnabled;
            bool isEistEnabled = platformInformation.EistIsEnabled;

            if (eistControl != null)
            {
                isEistEnabled = eistControl.Proposed == EnabledValue;
            }

            if (turboControl != null)
            {
                isTurboEnabled = turboControl.Proposed == EnabledValue;
            }

            // If eist is disabled, turbo must be disabled
            if (!isEistEnabled)
            {
                // Turbo is forced to exactly 0 and locked whenever EIST is off, even if the user
                // proposed turbo on.
                SetDisabled(tuningState, (uint)TuningControlId.CoreTurboBoostEnable, DisabledValue);
                isTurboEnabled = false;
            }

            // If turbo is disabled, disable the dependent time
            if (!isTurboEnabled)
            {
                // Disabling turbo resets every turbo-dependent item to default, which overrides
                // any ratio ordering done earlier by TurboRatios.
                SetDisabledDefault(tuningState, turboDependentItems);
            }
        }
    }
}

/*
 * A singleton that holds a Settings store of device values, seeded with defaults when the instance
 * is created. It exposes groups of copied SettingItems (pump status, pump settings, level
 * settings, Bluetooth status), each built lazily from the store and cached. SettingsUpdated,
 * PumpDirectionChanged and DataUpdated clear some of these caches to null, so the next getter read
 * rebuilds them from the store's current values; they then raise StatusChanged or DataChanged.
 * After a direction change, the next two rebuilds of the pump-settings or level-settings groups
 * overwrite their copies with defaults for the new direction.
 */
using System;
using System.Collections.Generic;

namespace EzConnectMobileForms
{
    public class EzConnectStatus
    {
        /// <summary>
        /// Only PumpDirectionChanged sets this, so until that is called it holds the enum's default
        /// (zero) value.
        /// </summary>
        PumpingDirectionEnum _direction;
        /// <summary>
        /// Counts pending rebuilds that still need the direction defaults; PumpDirectionChanged
        /// sets it to 2, and each rebuild of CLevelSettings or PumpSettings while it is positive
        /// applies the defaults and decrements it. Example: after a direction change, reading
        /// CLevelSettings and then PumpSettings uses up both. Reading CLevelSettings, clearing it
        /// through SettingsUpdated and reading it again also uses up both, so PumpSettings is later
        /// rebuilt without the defaults.
        /// </summary>
        int _directionChanged = 0;

        public event EventHandler StatusChanged;
        public event EventHandler DataChanged;

        /// <summary>
        /// Starting with an empty delegate lets OnNeedToApplySettings invoke the event without a
        /// null check, even when nothing has subscribed.
        /// </summary>
        public event EventHandler<ApplySettingsEventArgs> NeedToApplySettings = delegate { };

        /// <summary>
        /// Wraps the flag in ApplySettingsEventArgs and raises NeedToApplySettings with this
        /// instance as the sender.
        /// </summary>
        public void OnNeedToApplySettings( bool _needToApplySettingsFlag)
        {
                       
            NeedToApplySettings( this, new ApplySettingsEventArgs { needToApplySettingsFlag = _needToApplySettingsFlag });
        }

        /// <summary>
        /// Drops the pump-status, pump-settings and level-settings caches so the next getter read
        /// copies fresh values from the store; the Bluetooth cache is left alone. It then notifies
        /// StatusChanged subscribers, if there are any.
        /// </summary>
        public void SettingsUpdated()
        {
            _pump1Status = null;
            _pump2Status = null;
            _pumpSettings = null;
            _cLevelSettings = null;

            if ( StatusChanged != null)
                StatusChanged(this, EventArgs.Empty);
        }

        public PumpingDirectionEnum Direction
        {
            get
            {
                return _direction;
            }
           
        }

        /// <summary>
        /// Stores the new direction and arms the counter for two rebuilds. It drops only the
        /// settings caches, so the next PumpSettings and CLevelSettings reads rebuild with the
        /// direction defaults; the pump-status caches are kept.
        /// </summary>
        public void   PumpDirectionChanged( PumpingDirectionEnum direction)
        {
            _directionChanged = 2;
            _direction = direction;
            _pumpSettings = null;
            _cLevelSettings = null;
            if (StatusChanged != null)
                StatusChanged(this, EventArgs.Empty);  
        }
        /// <summary>
        /// Compares each cached pump-status copy with the store's current string values, position
        /// by position, in the order the Pump1Status and Pump2Status getters add them: status, HOA,
        /// run minutes, cycle count. Any difference drops that pump's whole cache so it is rebuilt
        /// on the next read. DataChanged is raised whether or not anything changed.
        /// </summary>
        public void DataUpdated()
        {
            if ( _pump1Status != null )
            {
                if ((_pump1Status[0].StringValue != _ezConnectSettings.GetSettingByRegisterEnum(SettingIdEnum.Pump1Status).StringValue) ||
                    (_pump1Status[1].StringValue != _ezConnectSettings.GetSettingByRegisterEnum(SettingIdEnum.Pump1HOA).StringValue) ||
                    (_pump1Status[2].StringValue != _ezConnectSettings.GetSettingByRegisterEnum(SettingIdEnum.Pump1RunMinutes).StringValue) ||
                    (_pump1Status[3].StringValue != _ezConnectSettings.GetSettingByRegisterEnum(SettingIdEnum.Pump1CycleCount).StringValue))
                    _pump1Status = null;             
            }

            if (_pump2Status != null)
            {
                if ((_pump2Status[0].StringValue != _ezConnectSettings.GetSettingByRegisterEnum(SettingIdEnum.Pump2Status).StringValue) ||
                    (_pump2Status[1].StringValue != _ezConnectSettings.GetSettingByRegisterEnum(SettingIdEnum.Pump2HOA).StringValue) ||
                    (_pump2Status[2].StringValue != _ezConnectSettings.GetSettingByRegisterEnum(SettingIdEnum.Pump2RunMinutes).StringValue) ||
                    (_pump2Status[3].StringValue != _ezConnectSettings.GetSettingByRegisterEnum(SettingIdEnum.Pump2CycleCount).StringValue))
                    _pump2Status = null;
            }



            if ( DataChanged != null)
                DataChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// The backing store that Initialize seeds. Replacing it through the setter does not clear
        /// any cache, so cached groups keep copies from the previous store until they are cleared.
        /// </summary>
        Settings _ezConnectSettings = new Settings ();
        public Settings EzConnectSettings
        {
            get
            {
                return _ezConnectSettings;
            }
            set
            {
                _ezConnectSettings = value;
            }
        }


        /// <summary>
        /// A one-item cache that nothing in this class resets, so it keeps the first copy taken
        /// from the store.
        /// </summary>
        private List < SettingItem > _blueToothStatus;
        public List<SettingItem> BlueToothStatus
        {
            get
            {
                if (_blueToothStatus == null )
                {
                    _blueToothStatus = new List<SettingItem>();
           
                    _blueToothStatus.Add(_ezConnectSettings.GetSettingByRegisterEnum(SettingIdEnum.BlueToothStatus).Copy());             
                }
                return _blueToothStatus;
            }
        }

        private CLevelSettingsClass _cLevelSettings;
        public CLevelSettingsClass CLevelSettings
        {
            get
            {
                // Items are added in a fixed order, and the LevelSettingsEnum casts below address
                // them by that position.
                if (_cLevelSettings == null )
                {
                    _cLevelSettings = new CLevelSettingsClass();
                    _cLevelSettings.Add(_ezConnectSettings.GetSettingByRegisterEnum(SettingIdEnum.SensorUnits).Copy() );
                    _cLevelSettings.Add(_ezConnectSettings.GetSettingByRegisterEnum(SettingIdEnum.MaxLevel ).Copy() );
                    _cLevelSettings.Add(_ezConnectSettings.GetSettingByRegisterEnum(SettingIdEnum.OpRange ).Copy() );
                    _cLevelSettings.Add(_ezConnectSettings.GetSettingByRegisterEnum(SettingIdEnum.AlarmLevel ).Copy()) ;
                    _cLevelSettings.Add(_ezConnectSettings.GetSettingByRegisterEnum(SettingIdEnum.OverrideLevel ).Copy() );
                    _cLevelSettings.Add(_ezConnectSettings.GetSettingByRegisterEnum(SettingIdEnum.StartLevel  ).Copy() );
                    _cLevelSettings.Add(_ezConnectSettings.GetSettingByRegisterEnum(SettingIdEnum.StopLevel   ).Copy());

                    // Overwrites the copies with direction defaults given in inches and converted
                    // to the sensor's units. Down gives stop 12, start 18, alarm 22, override 24;
                    // any other direction gives stop 18, start 12, alarm 8, override 6. Only the
                    // cached copies change; the store keeps its values.
                    if ( _directionChanged > 0)
                    {
                        // The units come from the freshly copied SensorUnits item, so the
                        // conversion follows the store's current unit setting.
                        UnitsOfMeasureEnum units = (UnitsOfMeasureEnum)_cLevelSettings[(int)LevelSettingsEnum.SensorUnits].Value;
                        if ( _direction == PumpingDirectionEnum.Down)
                        {
                            _cLevelSettings[(int)LevelSettingsEnum.StopLevel].Value = EnumHelper.ConvertToUnitsFromInches(12, units);
                            _cLevelSettings[(int)LevelSettingsEnum.StartLevel].Value = EnumHelper.ConvertToUnitsFromInches(18, units);
                            _cLevelSettings[(int)LevelSettingsEnum.OverrideLevel].Value = EnumHelper.ConvertToUnitsFromInches(24, units);
                            _cLevelSettings[(int)LevelSettingsEnum.AlarmLevel].Value = EnumHelper.ConvertToUnitsFromInches(22, units);
                        }
                        else
                        {
                            _cLevelSettings[(int)LevelSettingsEnum.StopLevel].Value = EnumHelper.ConvertToUnitsFromInches(18, units);
                            _cLevelSettings[(int)LevelSettingsEnum.StartLevel].Value = EnumHelper.ConvertToUnitsFromInches(12, units);
                            _cLevelSettings[(int)LevelSettingsEnum.OverrideLevel].Value = EnumHelper.ConvertToUnitsFromInches(6, units);
                            _cLevelSettings[(int)LevelSettingsEnum.AlarmLevel].Value = EnumHelper.ConvertToUnitsFromInches(8, units);
                        }
                        // Uses up one of the two pending rebuilds armed by PumpDirectionChanged.
                        _directionChanged--;
                    }
                }
                return _cLevelSettings;
            }
            // Replaces the cache with the caller's object as given; the next read returns it
            // without rebuilding it or applying the direction defaults.
            set
            {
                _cLevelSettings = value;
            }
        }

        private PumpSettingsClass _pumpSettings;
        public PumpSettingsClass PumpSettings
        {
            get
            {
                // Items are added in the order that the PumpSettingsEnum casts below, and IsDemand
                // and IsSimplex, use to address them.
                if (_pumpSettings == null)
                {
                    _pumpSettings = new PumpSettingsClass();
                    _pumpSettings.Add( _ezConnectSettings.GetSettingByRegisterEnum(SettingIdEnum.Dosing).Copy() );
                    _pumpSettings.Add( _ezConnectSettings.GetSettingByRegisterEnum(SettingIdEnum.PumpConfig).Copy() );
                    _pumpSettings.Add( _ezConnectSettings.GetSettingByRegisterEnum(SettingIdEnum.PumpDirection).Copy() );
                    _pumpSettings.Add( _ezConnectSettings.GetSettingByRegisterEnum(SettingIdEnum.PumpSequence).Copy() );
                    _pumpSettings.Add( _ezConnectSettings.GetSettingByRegisterEnum(SettingIdEnum.TimeDoseOnTime).Copy() );
                    _pumpSettings.Add( _ezConnectSettings.GetSettingByRegisterEnum(SettingIdEnum.TimeDoseOffTime).Copy() );
                    _pumpSettings.Add( _ezConnectSettings.GetSettingByRegisterEnum(SettingIdEnum.OverrideTDOnTime).Copy() );
                    _pumpSettings.Add( _ezConnectSettings.GetSettingByRegisterEnum(SettingIdEnum.OverrideTDOffTime).Copy() );

                    // While direction defaults are pending, resets the copies to Demand mode,
                    // Duplex, Alternate sequence and all four timers to "00:02:00", and sets the
                    // direction copy to the stored _direction.
                    if (_directionChanged > 0)
                    {
                        _pumpSettings[(int)PumpSettingsEnum.DosingMode].Value = PumpingOperationEnum.Demand;
                        _pumpSettings[(int)PumpSettingsEnum.PumpConfig].Value = PumpConfigurationEnum.Duplex;
                        _pumpSettings[(int)PumpSettingsEnum.PumpSequence].Value = PumpSequenceEnum.Alternate;

                        _pumpSettings[(int)PumpSettingsEnum.TimeDoseOnTime].Value = "00:02:00";
                        _pumpSettings[(int)PumpSettingsEnum.TimeDoseOffTime].Value = "00:02:00";
                        _pumpSettings[(int)PumpSettingsEnum.OverrideTDOnTime].Value = "00:02:00";
                        _pumpSettings[(int)PumpSettingsEnum.OverrideTDOffTime].Value = "00:02:00";

                        _pumpSettings[(int)PumpSettingsEnum.PumpDirection].Value = _direction;

                        _directionChanged--;
                    }
                }

                return _pumpSettings;
            }
            set
            {
                _pumpSettings = value;
            }
        }

        /// <summary>
        /// Reads through the static singleton's PumpSettings getter, so a call can trigger a
        /// rebuild and use up a pending direction-default count.
        /// </summary>
        public bool IsDemand
        {
            get
            {
                return ((PumpingOperationEnum)_instance.PumpSettings[(int)PumpSettingsEnum.DosingMode].Value == PumpingOperationEnum.Demand);
            }


        }

        /// <summary>
        /// Also reads through the singleton's PumpSettings getter, with the same rebuild side
        /// effect as IsDemand.
        /// </summary>
        public bool IsSimplex
        {
            get
            {

                return ((PumpConfigurationEnum)_instance.PumpSettings[(int)PumpSettingsEnum.PumpConfig].Value == PumpConfigurationEnum.Simplex);
            }
        }

        /// <summary>
        /// Picks a display label for a level setting from the dosing mode and pump configuration.
        /// Example: in Timed mode, StartLevel gives "Timer Enable"; in Demand mode with Simplex,
        /// OverrideLevel gives a single space. Setting ids other than the four level ids return
        /// null.
        /// </summary>
        public string GetModifiedLabel( SettingIdEnum settingId)
        {
            if (settingId == SettingIdEnum.StopLevel)
            {
                if (IsDemand)
                    return "Stop";
                else
                    return "Redundant Off";
            }
            else if (settingId == SettingIdEnum.StartLevel)
            {
                if (IsDemand)
                {
                    if (IsSimplex)
                        return "Start";
                    else
                        return "Lead";
                }
                else
                    return "Timer Enable";
            }
            else if (settingId == SettingIdEnum.OverrideLevel)
            {
                if (IsDemand)
                {
                    if (IsSimplex)
                        return " ";
                    else
                        return "Lag";
                }
                else
                    return "Timer Override";
            }
            else if (settingId == SettingIdEnum.AlarmLevel)
            {
                return "Alarm";
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Lets callers check whether the cache is empty without going through the getter, which
        /// would rebuild it.
        /// </summary>
        public bool Pump1StatusIsNull
        {
            get { return _pump1Status == null; }
        }

        private List<SettingItem> _pump1Status;
        /// <summary>
        /// Adds the four items in the order that DataUpdated compares against: status, HOA, run
        /// minutes, cycle count.
        /// </summary>
        public List< SettingItem > Pump1Status
        {
            get
            {
                if ( _pump1Status == null)
                {
                    _pump1Status = new List<SettingItem>();

                    _pump1Status.Add(_ezConnectSettings.GetSettingByRegisterEnum(SettingIdEnum.Pump1Status).Copy() );
                    _pump1Status.Add(_ezConnectSettings.GetSettingByRegisterEnum(SettingIdEnum.Pump1HOA).Copy() );
                    _pump1Status.Add(_ezConnectSettings.GetSettingByRegisterEnum(SettingIdEnum.Pump1RunMinutes).Copy() );
                    _pump1Status.Add(_ezConnectSettings.GetSettingByRegisterEnum(SettingIdEnum.Pump1CycleCount).Copy() );
                }
                return _pump1Status;
            }
        }


        /// <summary>
        /// Same check as Pump1StatusIsNull, for the second pump's cache.
        /// </summary>
        public bool Pump2StatusIsNull
        {
            get { return _pump2Status == null; }
        }

        private List<SettingItem> _pump2Status;
        /// <summary>
        /// Adds the second pump's items in the same order that DataUpdated compares against for
        /// pump 2.
        /// </summary>
        public List<SettingItem> Pump2Status
        {
            get
            {
                if (_pump2Status == null)
                {
                    _pump2Status = new List<SettingItem>();

                    _pump2Status.Add(_ezConnectSettings.GetSettingByRegisterEnum(SettingIdEnum.Pump2Status).Copy());
                    _pump2Status.Add(_ezConnectSettings.GetSettingByRegisterEnum(SettingIdEnum.Pump2HOA).Copy());
                    _pump2Status.Add(_ezConnectSettings.GetSettingByRegisterEnum(SettingIdEnum.Pump2RunMinutes).Copy());
                    _pump2Status.Add(_ezConnectSettings.GetSettingByRegisterEnum(SettingIdEnum.Pump2CycleCount).Copy());
                }
                return _pump2Status;
            }
        }



        /// <summary>
        /// Holds the single instance that Instance creates and that IsDemand and IsSimplex read
        /// through.
        /// </summary>
        private static EzConnectStatus _instance;

        /// <summary>
        /// The constructor is private, so instances come only from Instance; Initialize seeds the
        /// store before any getter can look an item up.
        /// </summary>
        private EzConnectStatus()
        {
            Initialize();
        }

        /// <summary>
        /// Creates the instance on first access and returns the same one afterwards.
        /// </summary>
        public static EzConnectStatus Instance
        {
            get
            {
                if ( _instance == null  )
                {
                    _instance = new EzConnectStatus();
                }

                return _instance;
            }
        }

        /// <summary>
        /// Adds one item per setting id with its type and default value; the getters look items up
        /// by id, so each id they read is added here. The level defaults are Inches, an operating
        /// range of 40, and levels of 30 for alarm, 35 for override, 20 for start and 10 for stop.
        /// </summary>
        public void Initialize()
        {
            EzConnectSettings.AddSetting( new SettingItem { SettingId = SettingIdEnum.SerialNumber, SettingItemType = SettingTypeEnum.Number, Value = 0   });
            EzConnectSettings.AddSetting( new SettingItem { SettingId = SettingIdEnum.RevisionNbr, SettingItemType = SettingTypeEnum.Text, Value = "" });
            EzConnectSettings.AddSetting(new SettingItem { SettingId = SettingIdEnum.CurrentDateTime, SettingItemType = SettingTypeEnum.Text, Value ="" });
            EzConnectSettings.AddSetting(new SettingItem { SettingId = SettingIdEnum.CLevelFreq, SettingItemType = SettingTypeEnum.Number, Value = 0 });
            EzConnectSettings.AddSetting(new SettingItem { SettingId = SettingIdEnum.BlueToothStatus, SettingItemType = SettingTypeEnum.Number, Value = 0 });


            EzConnectSettings.AddSetting(new SettingItem { SettingId = SettingIdEnum.Pump1Status, SettingItemType = SettingTypeEnum.PumpStatus, Value = PumpStatusEnum.Running });
            EzConnectSettings.AddSetting(new SettingItem { SettingId = SettingIdEnum.Pump1HOA, SettingItemType = SettingTypeEnum.HoaState, Value = PumpHoaEnum.Auto });
            EzConnectSettings.AddSetting(new SettingItem { SettingId = SettingIdEnum.Pump1RunMinutes, SettingItemType = SettingTypeEnum.PumpRunTime, Value = "00:00" });
            EzConnectSettings.AddSetting(new SettingItem { SettingId = SettingIdEnum.Pump1CycleCount, SettingItemType = SettingTypeEnum.PumpCycleCount, Value = 0 });

            EzConnectSettings.AddSetting(new SettingItem { SettingId = SettingIdEnum.Pump2Status, SettingItemType = SettingTypeEnum.PumpStatus, Value = PumpStatusEnum.Running });
            EzConnectSettings.AddSetting(new SettingItem { SettingId = SettingIdEnum.Pump2HOA, SettingItemType = SettingTypeEnum.HoaState, Value = PumpHoaEnum.Auto });
            EzConnectSettings.AddSetting(new SettingItem { SettingId = SettingIdEnum.Pump2RunMinutes, SettingItemType = SettingTypeEnum.PumpRunTime, Value = "00:00" });
            EzConnectSettings.AddSetting(new SettingItem { SettingId = SettingIdEnum.Pump2CycleCount, SettingItemType = SettingTypeEnum.PumpCycleCount, Value = 0 });


            EzConnectSettings.AddSetting(new SettingItem { SettingId = SettingIdEnum.Dosing, SettingItemType = SettingTypeEnum.PumpingOperation, Value = PumpingOperationEnum.Timed });
            EzConnectSettings.AddSetting(new SettingItem { SettingId = SettingIdEnum.PumpConfig, SettingItemType = SettingTypeEnum.PumpConfiguration, Value = PumpConfigurationEnum.Duplex });
            EzConnectSettings.AddSetting(new SettingItem { SettingId = SettingIdEnum.PumpDirection, SettingItemType = SettingTypeEnum.PumpingDirection, Value = PumpingDirectionEnum.Down });
            EzConnectSettings.AddSetting(new SettingItem { SettingId = SettingIdEnum.PumpSequence, SettingItemType = SettingTypeEnum.PumpSequence, Value = PumpSequenceEnum.Alternate });
            EzConnectSettings.AddSetting(new SettingItem { SettingId = SettingIdEnum.TimeDoseOnTime, SettingItemType = SettingTypeEnum.PumpRunTimeEdit, Value = "00:00:05" });
            EzConnectSettings.AddSetting(new SettingItem { SettingId = SettingIdEnum.TimeDoseOffTime, SettingItemType = SettingTypeEnum.PumpRunTimeEdit, Value = "00:00:02" });
            EzConnectSettings.AddSetting(new SettingItem { SettingId = SettingIdEnum.OverrideTDOnTime, SettingItemType = SettingTypeEnum.PumpRunTimeEdit, Value = "00:00:10" });
            EzConnectSettings.AddSetting(new SettingItem { SettingId = SettingIdEnum.OverrideTDOffTime, SettingItemType = SettingTypeEnum.PumpRunTimeEdit, Value = "00:00:05" });


            EzConnectSettings.AddSetting(new SettingItem { SettingId = SettingIdEnum.SensorUnits, SettingItemType = SettingTypeEnum.SensorUnits, Value = UnitsOfMeasureEnum.Inches });
            EzConnectSettings.AddSetting(new SettingItem { SettingId = SettingIdEnum.MaxLevel, SettingItemType = SettingTypeEnum.LevelTransmitter, Value = LevelTransmitterEnum.LT_40 });    
            EzConnectSettings.AddSetting(new SettingItem { SettingId = SettingIdEnum.OpRange, SettingItemType = SettingTypeEnum.SensorNumber, Value = 40   });
            EzConnectSettings.AddSetting(new SettingItem { SettingId = SettingIdEnum.AlarmLevel, SettingItemType = SettingTypeEnum.SensorNumber, Value = 30 });
            EzConnectSettings.AddSetting(new SettingItem { SettingId = SettingIdEnum.OverrideLevel, SettingItemType = SettingTypeEnum.SensorNumber, Value = 35 });
            EzConnectSettings.AddSetting(new SettingItem { SettingId = SettingIdEnum.StartLevel, SettingItemType = SettingTypeEnum.SensorNumber, Value = 20   });            
            EzConnectSettings.AddSetting(new SettingItem { SettingId = SettingIdEnum.StopLevel, SettingItemType = SettingTypeEnum.SensorNumber, Value = 10 });

        }
    }
}

/*
 * Holds one setting: its id, a raw value, the type that picks how the value is formatted, and its
 * units. Label maps the id to a fixed caption. StringValue turns Value into display text according
 * to SettingItemType, using EnumHelper for several cases and the shared EzConnectStatus.Instance
 * level settings for sensor numbers. Copy makes a new item with the same four properties.
 */
using System;

namespace EzConnectMobileForms
{
	public class SettingItem
	{
		public SettingIdEnum SettingId { get; set; }
		/// <summary>
		/// StringValue casts this directly for enum-typed settings and goes through Convert for
		/// numeric ones, so its runtime type must suit SettingItemType.
		/// </summary>
		public object Value { get; set; }
		public SettingTypeEnum SettingItemType { get; set; }
		/// <summary>
		/// StringValue reads this only for LevelTransmitter items.
		/// </summary>
		public UnitsOfMeasureEnum Units { get; set; }

		/// <summary>
		/// Ids with no caption give an empty string. Pump 1 and Pump 2 share the HOA, run time and
		/// cycle count captions, so the caption alone does not tell the pumps apart.
		/// </summary>
		public string Label
		{
			get
			{
				switch (this.SettingId)
				{
					case SettingIdEnum.SensorUnits:	
						{
							return "Level Units";
						}
					case SettingIdEnum.PumpDirection:
						{
							return "Pumping Direction";
						}
					case SettingIdEnum.MaxLevel:
						{
							return "Level Transducer Range";
						}
					case SettingIdEnum.OpRange:
						{
							return "Gauge Range";
						}
					case SettingIdEnum.AlarmLevel:
						{
							return "Alarm Setpoint";
						}
					case SettingIdEnum.OverrideLevel:
						{
							return "Timer Override";
						}
					case SettingIdEnum.StartLevel:
						{
							return "Timer Enable";
						}
					case SettingIdEnum.StopLevel:
						{
							return "Redundant Off";
						}
					case SettingIdEnum.Dosing:
						{
							return "Pumping Operation";
						}
					case SettingIdEnum.PumpConfig:
						{
							return "Pump Configuration";
						}
					case SettingIdEnum.PumpSequence:
						{
							return "Pumping Sequence";
						}
					case SettingIdEnum.TimeDoseOnTime:
						{
							return "Timed Dose On Interval";
						}
					case SettingIdEnum.TimeDoseOffTime:
						{
							return "Timed Dose Off Interval";
						}
					case SettingIdEnum.OverrideTDOnTime:
						{
							return "Timed Dose Override On Interval";
						}
					case SettingIdEnum.OverrideTDOffTime:
						{
							return "Timed Dose Override Off Interval";
						}
					// Status and driver items for a pump show the same caption.
					case SettingIdEnum.Pump2Status:
					case SettingIdEnum.Pump2Driver:
						{
							return "Pump 2";
						}
					case SettingIdEnum.Pump2HOA:
						{
							return "HOA State";
						}
					case SettingIdEnum.Pump2RunMinutes:
						{
							return "Run Time (hh:mm)";
						}
					case SettingIdEnum.Pump2CycleCount:
						{
							return "Cycle Count";
						}
					case SettingIdEnum.Pump1Status:
					case SettingIdEnum.Pump1Driver:
						{
							return "Pump 1";
						}
					case SettingIdEnum.Pump1HOA:
						{
							return "HOA State";
						}
					case SettingIdEnum.Pump1RunMinutes:
						{
							return "Run Time (hh:mm)";
						}
					case SettingIdEnum.Pump1CycleCount:
						{
							return "Cycle Count";
						}
					default:
						{
							return string.Empty;							
						}
				}
			}
		}

		/// <summary>
		/// Any exception while formatting, such as a null Value or a failed cast, gives an empty
		/// string rather than reaching the caller.
		/// </summary>
		public string StringValue
		{
			get
			{
                try
                {
					switch (this.SettingItemType)
					{
						case SettingTypeEnum.SensorNumber:
							{
								// Reads the units from the shared level settings at the position
								// of LevelSettingsEnum.SensorUnits, so that entry must hold the
								// units item before sensor numbers are formatted. With tenths,
								// 12.34 shows as "12.3".
								if ((UnitsOfMeasureEnum)EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.SensorUnits].Value == UnitsOfMeasureEnum.TenthsOfInches)
								{
									return Convert.ToDouble(this.Value).ToString("F1");
								}
								else
								{
									return Convert.ToDouble(this.Value).ToString();
								}
							}
						case SettingTypeEnum.SensorUnits:
							{
								// Gives the spaced display name, such as "Tenths Of Inches", not
								// the enum member name.
								return EnumHelper.ParseUnitOfMeasureStringFromEnum((UnitsOfMeasureEnum)this.Value);
							}
						case SettingTypeEnum.PumpCycleCount:
						case SettingTypeEnum.Number:
							{
								// Default double formatting, so 12 shows as "12" and 12.5 as
								// "12.5".
								return Convert.ToDouble(this.Value).ToString();	
							}
						case SettingTypeEnum.PumpStatus:
							{
								// 0 is IDLE and any other number is RUNNING.
								if (Convert.ToInt32(this.Value) == (int)PumpStatusEnum.Idle)
								{
									return EnumHelper.ParsePumpStatusStringFromEnum(PumpStatusEnum.Idle);
								}
								else
								{
									return EnumHelper.ParsePumpStatusStringFromEnum(PumpStatusEnum.Running);
								}
							}
						case SettingTypeEnum.HoaState:
							{
								// Any value other than Off or Hand shows as AUTO.
								if (Convert.ToInt32(this.Value) == (int)PumpHoaEnum.Off)
								{
									return EnumHelper.ParsePumpHoaStringFromEnum(PumpHoaEnum.Off);
								}
								else if (Convert.ToInt32(this.Value) == (int)PumpHoaEnum.Hand)
								{
									return EnumHelper.ParsePumpHoaStringFromEnum(PumpHoaEnum.Hand);
								}
								else
								{
									return EnumHelper.ParsePumpHoaStringFromEnum(PumpHoaEnum.Auto);
								}
							}
						case SettingTypeEnum.PumpConfiguration:
							{
								return ((PumpConfigurationEnum)this.Value).ToString();
							}
						case SettingTypeEnum.PumpingOperation:
							{
								// The enum member name with " Dose" added after it.
								return ((PumpingOperationEnum)this.Value).ToString() + " Dose";
							}
						case SettingTypeEnum.PumpingDirection:
							{
								return ((PumpingDirectionEnum)this.Value).ToString();
							}
						case SettingTypeEnum.PumpSequence:
							{
								return EnumHelper.ParsePumpSequenceStringFromEnum((PumpSequenceEnum)this.Value);
							}
						case SettingTypeEnum.Text:
						case SettingTypeEnum.PumpRunTime:
						case SettingTypeEnum.PumpRunTimeEdit:
							{
								// These types are stored already formatted and are shown as they
								// are.
								return this.Value.ToString();
							}
						case SettingTypeEnum.LevelTransmitter:
							{								
								// Uses this item's own Units, not the shared sensor units that the
								// SensorNumber case reads.
								return EnumHelper.ParseLevelTransmitterStringFromEnum((LevelTransmitterEnum)this.Value, this.Units);
							}
						default:
							{
								return string.Empty;
							}
					}
				}
                catch(Exception)
                {
					return string.Empty;
                }

			}
		}

		/// <summary>
		/// The new item refers to the same Value object as this one.
		/// </summary>
		public SettingItem Copy()
		{
			return new SettingItem
			{
				SettingId = this.SettingId,
				Value = this.Value,
				SettingItemType = this.SettingItemType,
				Units = this.Units
			};

		}

	}
}

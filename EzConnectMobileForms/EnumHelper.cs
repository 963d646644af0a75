/*
 * Converts between the app's enums and the text shown for them, and converts level values between
 * inches, tenths of inches and centimeters. Every unit conversion goes through inches:
 * ConvertUnits parses the text, brings it to inches, converts it to the target units and formats
 * it. Level transmitter ranges start as inch figures and pass through ConvertUnits. All methods
 * are static and keep no state.
 */
namespace EzConnectMobileForms
{
	public static class EnumHelper
	{

		/// <summary>
		/// Matching is exact against the enum member names, so any other text falls back to Inches,
		/// including null and the spaced "Tenths Of Inches" that ParseUnitOfMeasureStringFromEnum
		/// returns.
		/// </summary>
		public static UnitsOfMeasureEnum ParseUnitOfMeasureEnumFromString(string unitOfMeasureString)
		{
			if (unitOfMeasureString == UnitsOfMeasureEnum.Centimeters.ToString())
			{
				return UnitsOfMeasureEnum.Centimeters;
			}
			else if (unitOfMeasureString == UnitsOfMeasureEnum.TenthsOfInches.ToString())
			{
				return UnitsOfMeasureEnum.TenthsOfInches;
			}

			return UnitsOfMeasureEnum.Inches;
		}

		public static string ParsePumpSequenceStringFromEnum(PumpSequenceEnum pumpSequence)
		{
			switch(pumpSequence)
			{
				case PumpSequenceEnum.OneAndTwo:
					return "1-2";

				case PumpSequenceEnum.TwoAndOne:
					return "2-1";

				case PumpSequenceEnum.Alternate:
				default:
					return "Alternate";
			}
		}

        public static string ParseUnitOfMeasureStringFromEnum(UnitsOfMeasureEnum unitOfMeasure)
		{
			switch (unitOfMeasure)
			{
				case UnitsOfMeasureEnum.Centimeters:
					return "Centimeters";

				case UnitsOfMeasureEnum.TenthsOfInches:
					return "Tenths Of Inches";

				case UnitsOfMeasureEnum.Inches:
				default:
					return "Inches";
			}
		}

        public static string ParsePumpStatusStringFromEnum(PumpStatusEnum status)
		{
			switch(status)
			{
				case PumpStatusEnum.Idle:
					return "IDLE";

				default:
					return "RUNNING";

			}
		}

		public static string ParsePumpHoaStringFromEnum(PumpHoaEnum status)
		{
			switch (status)
			{
				case PumpHoaEnum.Off:
					return "OFF";

				case PumpHoaEnum.Hand:
					return "HAND";

				default:
				case PumpHoaEnum.Auto:
					return "AUTO";
			}
		}


		public static string ParseLevelTransmitterStringFromEnum(LevelTransmitterEnum status, UnitsOfMeasureEnum toUnits)
		{
			string value = string.Empty;
			switch (status)
			{
				case LevelTransmitterEnum.LT_40:
					value = "40";
					break;

				case LevelTransmitterEnum.LT_100:
				default:
					value = "100";
					break;

			}

			// The range is treated as inches; LT_40 to Centimeters gives (int)(40 * 2.54 + 0.5) =
			// 102, shown "102", and to TenthsOfInches gives "40.0".
			ConvertUnits(ref value, UnitsOfMeasureEnum.Inches, toUnits);

			return value;
		}

		public static double ParseLevelTransmitterFromEnum(LevelTransmitterEnum status, UnitsOfMeasureEnum toUnits)
		{
			// Parses the converted display text, so the number carries the rounding from
			// ConvertUnits, for example 102 rather than 101.6 for LT_40 in centimeters.
			return double.Parse(ParseLevelTransmitterStringFromEnum(status, toUnits));

		}

		/// <summary>
		/// Returns the raw inch figure and applies no unit conversion.
		/// </summary>
		public static int ParseLevelTransmitterFromEnum(LevelTransmitterEnum status)
		{
			int value = 0;
			switch (status)
			{
				case LevelTransmitterEnum.LT_40:
					value = 40;
					break;

				case LevelTransmitterEnum.LT_100:
				default:
					value = 100;
					break;

			}

			return value;

		}

		/// <summary>
		/// A parsed zero returns false and leaves the text unchanged, while text that double.Parse
		/// cannot read throws. "100" from Centimeters to Inches gives 39.37 and is written back as
		/// "39".
		/// </summary>
		public static bool ConvertUnits(ref string changedText, UnitsOfMeasureEnum fromUnits, UnitsOfMeasureEnum toUnits)
		{
			double value = double.Parse(changedText);
			if (value == 0)
			{
				return false;
			}

			value = ConvertToInchesFromUnits(value, fromUnits);

			// F0 rounds Inches and Centimeters to whole numbers, and F1 keeps one decimal for
			// tenths.
			string formatCode = "F0";
			if (toUnits == UnitsOfMeasureEnum.TenthsOfInches)
            {
				formatCode = "F1";
            }

			changedText = ConvertToUnitsFromInches(value, toUnits).ToString(formatCode);

			return true;
		}

		/// <summary>
		/// Centimeters are divided by 2.54 and other units pass through unchanged, so the fraction
		/// is kept: 100 cm gives 39.37 and 12.7 tenths stays 12.7.
		/// </summary>
		public static double ConvertToInchesFromUnits(double value, UnitsOfMeasureEnum fromUnits)
        {
			if (fromUnits == UnitsOfMeasureEnum.Centimeters)
			{
				value = value / 2.54;
			}

			return value;
		}


		/// <summary>
		/// Centimeters are rounded by adding 0.5 and truncating, which rounds to nearest for
		/// positive values. Other units pass through with their fraction.
		/// </summary>
		public static double ConvertToUnitsFromInches(double value, UnitsOfMeasureEnum toUnits)
		{
			if (toUnits == UnitsOfMeasureEnum.Centimeters)
			{
				value = (int)(value * 2.54 + 0.5);
			}

			return value;
		}
	}
}

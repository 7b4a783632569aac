using System;
using System.Globalization;

namespace GenLib.Periphery.Scale
{
	/// <summary>
	/// Units of measurement that the scales send. The first member is the default.
	/// </summary>
	public enum UnitOfMessure
	{
		kg = 0,
		g = 1,
		t = 2,
		lb = 3,
	}

	public enum WeightType
	{
		Unknown = 0,
		Net = 1,
		Gross = 2,
		Tare = 3,
	}

	/// <summary>
	/// A weight amount with its unit and type.
	/// </summary>
	public struct WeightData
	{
		public static readonly WeightData Zero = new WeightData(0, UnitOfMessure.kg);

		public float Amount;
		public UnitOfMessure Unit;
		public WeightType WeightType;

		public WeightData(float amount, UnitOfMessure unit)
		{
			Amount = amount;
			Unit = unit;
			WeightType = WeightType.Unknown;
		}

		/// <summary>
		/// Parses a number in the invariant culture; leading and trailing spaces and a sign are allowed.
		/// </summary>
		public static bool TryParseWeightAmount(string text, out float amount)
		{
			return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out amount);
		}

		/// <summary>
		/// Parses a unit name such as "kg" or " t", ignoring case and surrounding spaces.
		/// </summary>
		public static bool TryParseUnitOfMeasurement(string text, out UnitOfMessure unit)
		{
			string name = (text ?? string.Empty).Trim();
			foreach (UnitOfMessure value in Enum.GetValues(typeof(UnitOfMessure)))
			{
				if (string.Equals(value.ToString(), name, StringComparison.OrdinalIgnoreCase))
				{
					unit = value;
					return true;
				}
			}
			unit = default(UnitOfMessure);
			return false;
		}

		/// <summary>
		/// Parses an amount followed by its unit, with or without a space between: "1234.5 kg", "  12 t", "12kg".
		/// </summary>
		public static bool TryParse(string text, out WeightData weight)
		{
			weight = default(WeightData);
			string trimmed = (text ?? string.Empty).Trim();
			int unitStart = trimmed.Length;
			while (unitStart > 0 && char.IsLetter(trimmed[unitStart - 1])) unitStart--;

			float amount;
			UnitOfMessure unit;
			if (TryParseWeightAmount(trimmed.Substring(0, unitStart), out amount) == false) return false;
			if (TryParseUnitOfMeasurement(trimmed.Substring(unitStart), out unit) == false) return false;

			weight = new WeightData(amount, unit);
			return true;
		}

		public override string ToString()
		{
			return string.Format(CultureInfo.InvariantCulture, "{0} {1} ({2})", Amount, Unit, WeightType);
		}
	}

	public class WeightUpdatedEventArgs : EventArgs
	{
		public WeightData Weight;

		public WeightUpdatedEventArgs(WeightData weight)
		{
			Weight = weight;
		}

		public bool IsMotion { get; set; }
		public bool IsAccumulatedWeight { get; set; }
	}
}

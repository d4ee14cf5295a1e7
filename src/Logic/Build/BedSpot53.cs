using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZaltaVel.Logic.Build
{
	/// <summary>
	/// P-VAMP-53: one remembered bed or sleeping spot in a built house.
	/// One spot is four numbers: X, Y, Z and the yaw in degrees (normalized to (-180,180]),
	/// e.g. "123.4,12.5,-987.6,90"; several spots are separated by '|'.
	/// Yaw is the compass direction the spot faces.
	/// </summary>
	public sealed class BedSpot53
	{
		public float X, Y, Z;
		/// <summary>P-VAMP-18: compass degrees in (-180,180] (KitMath.NormYaw).</summary>
		public float Yaw;

		/// <summary>
		/// Invariant culture keeps '.' as the decimal mark, so it never clashes with the ',' and
		/// '|' separators.
		/// </summary>
		public override string ToString() => F(X) + "," + F(Y) + "," + F(Z) + "," + F(Yaw);

		/// <summary>Pipe-separated spots.</summary>
		public static string Join(IEnumerable<BedSpot53> spots) => string.Join("|", (spots ?? Enumerable.Empty<BedSpot53>()).Select(s => s.ToString()).ToArray());

		public static List<BedSpot53> Parse(string text)
		{
			var list = new List<BedSpot53>();
			if (string.IsNullOrWhiteSpace(text)) return list;
			foreach (var part in text.Split('|'))
			{
				var p = part.Split(',');
				// A part without exactly four numbers, or with NaN or Infinity, is skipped
				// quietly. Blank text gives an empty list.
				if (p.Length != 4) continue;
				var n = new float[4];
				bool ok = true;
				for (var i = 0; i < 4; i++)
					ok &= float.TryParse(p[i], NumberStyles.Float, CultureInfo.InvariantCulture, out n[i]) && !float.IsNaN(n[i]) && !float.IsInfinity(n[i]);
				if (!ok) continue;
				// P-VAMP-18: clamp the yaw into (-180,180] so "north" reads the same in every compass.
				list.Add(new BedSpot53 { X = n[0], Y = n[1], Z = n[2], Yaw = KitMath.NormYaw(n[3]) });
			}
			return list;
		}

		/// <summary>
		/// Rounded to two decimals with trailing zeros dropped: 123.456 gives "123.46" and 90 gives
		/// "90", so a saved spot moves by at most 0.005.
		/// </summary>
		internal static string F(float v) => ((float)Math.Round(v, 2)).ToString("0.##", CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// PR P-VAMP-51 / P-VAMP-53: what was measured in a built house: the footing height,
	/// the floor area and floor height, the beds and sleeping spots, and a note.
	/// </summary>
	public sealed class FloorSurvey53
	{
		public float FootingY;
		/// <summary>P-VAMP-51 measure-at-build footprint area (square metres).</summary>
		public float FloorArea;
		/// <summary>P-VAMP-53 measured floor height.</summary>
		public float FloorY;
		/// <summary>
		/// Read-only so callers fill this list in place; Note starts as "" so it is never null.
		/// </summary>
		public readonly List<BedSpot53> Beds = new List<BedSpot53>();
		public string Note = "";
	}

}

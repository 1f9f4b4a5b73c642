/*
 * Represents one level of a rune, either read from a database row or built from a bare multiplier,
 * and applies its boost to floats, ints and ConstantTime values. A boost is either a multiplier
 * (_Mul true) or an additive offset, and the same value drives the boosted result, the isBoosted
 * flag and the localized text. The static helpers build icon paths and localization keys from the
 * rune type name alone, so they need no instance.
 */
using System;
using System.Globalization;
using Ixtarex.Engine;

namespace Game
{
	// 'struct Rune' is part of a RuneComponent class definition

	partial class RuneComponent
	{
		public struct Rune
		{
			#region Attributes & Properties
			public int Level { get; private set; }
			public int RequiredXP { get; private set; }
			public Type Type { get; private set; }
			public float _BoostValue { get; private set; }  //property name accessible for TelemetryMethod
			public bool _Mul { get; private set; }  //property name accessible for TelemetryMethod

			/// <summary>
			/// Level, RequiredXP and Type keep their defaults, so RequiredXP 0 makes IsValid true
			/// and the multiplier is always applied.
			/// </summary>
			public static Rune FromMultiplier(float multiplier)	// used for unlocked cards
			{
				Rune rune = new Rune();
				rune._Mul = true;
				rune._BoostValue = multiplier;
				return rune;
			}
			#endregion

			#region Constructor
			/// <summary>
			/// The this() call assigns every auto-property before the body sets any. With a null
			/// row or table, only Type is set. BoostMul wins over BoostAdd, and a cell counts only
			/// when it holds a Double; if neither does, the constructor throws.
			/// </summary>
			public Rune(Type type, Database.Table table, Object[] row)
				: this()
			{
				this.Type = type;

				if (row != null && table != null)
				{
					this.Level = Convert.ToInt32(row[table.GetFieldIndex("Level")], CultureInfo.InvariantCulture);
					this.RequiredXP = Convert.ToInt32(row[table.GetFieldIndex("RequiredXP")], CultureInfo.InvariantCulture);

					Object field = row[table.GetFieldIndex("BoostMul")];
					if (field is Double)
					{
						this._Mul = true;
						this._BoostValue = Convert.ToSingle(field, CultureInfo.InvariantCulture);
					}
					else
					{
						field = row[table.GetFieldIndex("BoostAdd")];
						if (field is Double)
						{
							this._BoostValue = Convert.ToSingle(field, CultureInfo.InvariantCulture);
						}
						else
						{
							throw new InvalidOperationException("Either BoostMul or BoostAdd must be specified");
						}
					}
				}
			}
			#endregion

			#region Methods

			/// <summary>
			/// A multiplier of 1 or an addend of 0 leaves the value unchanged, so isBoosted is
			/// false. For example, multiplier 0.8 on 100 gives 80 with isBoosted true.
			/// </summary>
			public float GetBoostedValue(float value, out bool isBoosted)
			{
				if (IsValid)
				{
					if (this._Mul)
					{
						isBoosted = this._BoostValue != 1f;
						return value * this._BoostValue;
					}
					else
					{
						isBoosted = this._BoostValue != 0;
						return value + this._BoostValue;
					}
				}
				else
				{
					isBoosted = false;
					return value;
				}
			}

			/// <summary>
			/// The result is floored: multiplier 0.85 on 10 gives 8.5, which becomes 8, and addend
			/// 2.5 on 3 gives 5.
			/// </summary>
			public int GetBoostedValue(int value, out bool isBoosted)
			{
				if (IsValid)
				{
					if (this._Mul)
					{
						isBoosted = this._BoostValue != 1f;
						return GameMath.FloorInt(value * this._BoostValue);
					}
					else
					{
						isBoosted = this._BoostValue != 0;
						return GameMath.FloorInt(value + this._BoostValue);
					}
				}
				else
				{
					isBoosted = false;
					return GameMath.FloorInt(value);
				}
			}

			/// <summary>
			/// The additive boost is read as minutes. The result is clamped at zero, so a -10
			/// minute boost on a 5 minute time returns ConstantTime.Zero.
			/// </summary>
			public ConstantTime GetBoostedValue(ConstantTime time, out bool isBoosted)
			{
				if (IsValid)
				{
					if (this._Mul)
					{
						isBoosted = this._BoostValue != 1f;
						time *= this._BoostValue;
					}
					else
					{
						isBoosted = this._BoostValue != 0f;
						time += ConstantTime.FromMinutes(this._BoostValue);
					}
				}
				else
				{
					isBoosted = false;
				}
				return time < ConstantTime.Zero ? ConstantTime.Zero : time;
			}
			#endregion

			#region Operator
			/// <summary>
			/// Holds whenever RequiredXP is not negative. A rune built without a row keeps 0 and
			/// passes, and its additive boost of 0 leaves values unchanged.
			/// </summary>
			public bool IsValid
			{
				get
				{
					return RequiredXP >= 0;
				}
			}
			#endregion

			#region Methods
			/// <summary>
			/// Uses the int overload with 0 only to read the flag, which depends on the boost value
			/// and not on the input.
			/// </summary>
			public bool IsBoost
			{
				get
				{
					bool isBoosted;
					GetBoostedValue(0, out isBoosted);
					return isBoosted;
				}
			}
			public const String RUNE_NAME_PREFIX = "Rune_";
			public const String RUNEPACK_NAME_PREFIX = "RunePack";

			public static String GetIconPathForType(Type type)
			{
				return "Menus/textures/SD/Runes/Rune_" + type.ToString() + ".png";
			}
			public static String GetRuneNameForType(Type type)
			{
				return LocalizationManager.ResolveStringId("menu." + RUNE_NAME_PREFIX + type.ToString() + "_name");
			}
			public static String GetRuneShortNameForType(Type type)
			{
				return LocalizationManager.ResolveStringId("menu." + RUNE_NAME_PREFIX + type.ToString() + "_short");
			}
			public static String GetNeutralDescForType(Type type)
			{
				return LocalizationManager.ResolveStringId("menu." + RUNE_NAME_PREFIX + type.ToString() + "_neutral");
			}
			/// <summary>
			/// A boosting rune formats the "_desc" string with GetBonus. A neutral one falls back
			/// to the "_neutral" string.
			/// </summary>
			public String GetRuneDesc()
			{
				if (IsBoost)
				{
					return LocalizationManager.FormatString("menu." + RUNE_NAME_PREFIX + Type.ToString() + "_desc", GetBonus());
				}
				else
					return GetNeutralDescForType(Type);
			}
			public String GetRuneIconPath()
			{
				return GetIconPathForType(Type);
			}
			public String GetRuneName()
			{
				return GetRuneNameForType(Type);
			}
			public String GetRuneShortName()
			{
				return GetRuneShortNameForType(Type);
			}
			/// <summary>
			/// An additive value is printed by float.ToString, so it follows the current culture.
			/// </summary>
			public String GetBonusString()
			{
				if (this._Mul)
				{
					return LocalizationManager.FormatString("menu.PercentageFormat", GetBonus());
				}
				else
					return _BoostValue.ToString();
			}
			/// <summary>
			/// A multiplier is shown as its unsigned percent change: 0.85 and 1.15 both give "15".
			/// The "0.##" format keeps at most two decimals.
			/// </summary>
			public String GetBonus()
			{
				if (this._Mul)
				{
					return string.Format("{0:0.##}", Math.Abs((_BoostValue - 1) * 100f));
				}
				else
					return string.Format("{0:0.##}", _BoostValue);
			}
			#endregion
		}
	}
}

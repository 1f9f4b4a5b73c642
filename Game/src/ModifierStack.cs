/*
 * Keeps a list of multiplicative modifiers keyed by type and value, caching their product in
 * Value, which is 1 when empty. Timed modifiers count down in Update. Their OnStop callback runs
 * when they expire or on Clear, but not on RemoveModifier. GetValueFor multiplies only modifiers
 * whose flag type covers the requested flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;

namespace Game
{
	public class ModifierStack<T>
	{
		public class Modifier
		{
			public Action OnStop;

			public T Type { get; set; }
			public float Value { get; set; }
			public ConstantTime? Duration { get; set; }
		}

		public List<Modifier> Modifiers { get; private set; }
		public float Value { get; private set; }

		public ModifierStack()
		{
			Modifiers = new List<Modifier>(4);
			Value = 1f;
		}

		public void AddModifier(T type, float value, ConstantTime? duration = null, Action OnStop = null)
		{
			// An exact duplicate of type and value is merged instead of added. The longer duration
			// wins, for example 60 and 90 frames give 90. If either side is unlimited (null), the
			// result is unlimited. The new OnStop is dropped, and Value is unchanged.
			var mod = Modifiers.FirstOrDefault(x => x.Type.Equals(type) && x.Value == value);

			if (mod != null)
			{
				mod.Duration = mod.Duration != null && duration != null ? ConstantTime.FromFrames(GameMath.Max(mod.Duration.Value.Frames, duration.Value.Frames)) : null;
			}
			else
			{
				Modifiers.Add(new Modifier() { Type = type, Value = value, Duration = duration, OnStop = OnStop });
				UpdateModifier();
			}
		}

		public void Update(ConstantTime dt)
		{
			// The loop runs backward so RemoveAt does not shift unvisited entries.
			for (int i = Modifiers.Count - 1; i >= 0; i--)
			{
				var modifier = Modifiers[i];

				if (modifier.Duration != null)
				{
					modifier.Duration = modifier.Duration - dt;

					if (modifier.Duration <= ConstantTime.Zero)
					{
						modifier.OnStop?.Invoke();

						Modifiers.RemoveAt(i);
						UpdateModifier();
					}
				}
			}
		}

		private void UpdateModifier()
		{
			float value = 1f;

			if (Modifiers.Count > 0)
				value = Modifiers.Aggregate(1f, (s, x) => s * x.Value);

			Value = value;
		}

		public bool RemoveModifier(T type, float value)
		{
			// Matching uses a floating-point tolerance, unlike the exact comparison in
			// AddModifier. Only the first matching entry is removed.
			int i = Modifiers.FindIndex(x => x.Type.Equals(type) && GameMath.FPEqual(value, x.Value));

			if (i != -1)
			{
				Modifiers.RemoveAt(i);
				UpdateModifier();
				return true;
			}

			return false;
		}

		public float GetValueFor(T type)
		{
			// T must be an enum marked with FlagsAttribute; otherwise this call throws.
			if (!typeof(T).IsEnum || typeof(T).GetCustomAttributes(typeof(FlagsAttribute), true).Length == 0)
				throw new InvalidOperationException("ModifierStack.GetValueFor can only be used with Enum flag types");

			float value = 1f;
			for (var i = Modifiers.Count - 1; i >= 0; i--)
			{
				var modifierType = Modifiers[i].Type as Enum;
				var valueType = type as Enum;

				// A modifier counts when its flags include every requested bit. A|B applies to a
				// query for A, but A alone does not apply to a query for A|B.
				if(modifierType != null && valueType != null && modifierType.HasFlag(valueType))
				{
					value *= Modifiers[i].Value;
				}
			}

			return value;
		}

		public void Clear()
		{
			foreach (var modifier in Modifiers)
				modifier.OnStop?.Invoke();

			Modifiers.Clear();
			Value = 1f;
		}
	}

	public class SpeedModifierStack : ModifierStack<SpeedModifier>
	{
	}
}

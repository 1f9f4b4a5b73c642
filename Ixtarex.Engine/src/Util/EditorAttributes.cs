using System;

namespace Ixtarex.Util
{
	/// <summary>
	/// Marks a string property whose value names a sound, so the editor offers the sound list.
	/// </summary>
	public class SoundAttribute : Attribute
	{
	}

	/// <summary>
	/// Marks a float property that is a radius, so the editor can draw it around the object.
	/// </summary>
	public class RadiusAttribute : Attribute
	{
	}

	/// <summary>
	/// Marks a string property that holds a localization string id rather than display text.
	/// </summary>
	public class LocalizationStringAttribute : Attribute
	{
	}

	/// <summary>
	/// Marks a string property that holds a file path. Description and Filter feed the editor's
	/// file dialog, e.g. ("Scene", "*.scene") or ("All", "*.tga;*.png;*.jpg").
	/// </summary>
	public class FileNameAttribute : Attribute
	{
		public FileNameAttribute(string description, string filter)
		{
			Description = description;
			Filter = filter;
		}

		public string Description { get; private set; }

		public string Filter { get; private set; }
	}

	/// <summary>
	/// Marks a method the editor can run on the object. Name is the label shown; with none, the
	/// method name is used. ShowInContext false keeps the verb out of the context menu.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
	public class VerbAttribute : Attribute
	{
		public VerbAttribute()
			: this(null)
		{
		}

		public VerbAttribute(string name)
		{
			Name = name;
			ShowInContext = true;
		}

		public string Name { get; private set; }

		public bool ShowInContext { get; set; }
	}

	/// <summary>
	/// Restricts a property to a list of values. ValuesPropertyName names the property of the same
	/// object that returns the allowed values (e.g. "Troop_Values").
	/// </summary>
	public class ChoiceAttribute : Attribute
	{
		public ChoiceAttribute(string valuesPropertyName)
		{
			ValuesPropertyName = valuesPropertyName;
		}

		public string ValuesPropertyName { get; private set; }
	}

	/// <summary>
	/// Marks the property that holds the icon shown for the object in the editor.
	/// </summary>
	public class IconAttribute : Attribute
	{
	}

	/// <summary>
	/// Marks a read-only property whose text is shown as information in the editor.
	/// </summary>
	public class InfoTextAttribute : Attribute
	{
	}

	/// <summary>
	/// Marks a string property that holds a folder path rather than a file path.
	/// </summary>
	public class FolderAttribute : Attribute
	{
	}

	/// <summary>
	/// Tells the editor whether the property may be set to null.
	/// </summary>
	public class AllowNullAttribute : Attribute
	{
		public AllowNullAttribute(bool allow)
		{
			Allow = allow;
		}

		public bool Allow { get; private set; }
	}

	/// <summary>
	/// Tells the editor whether the property may be set to an empty string.
	/// </summary>
	public class AllowEmptyAttribute : Attribute
	{
		public AllowEmptyAttribute(bool allow)
		{
			Allow = allow;
		}

		public bool Allow { get; private set; }
	}

	/// <summary>
	/// Marks a value that may be tuned live while the game runs.
	/// </summary>
	public class TweakableAttribute : Attribute
	{
	}
}

/*
 * Attribute for properties that carries either a parameter id or a ParameterHandlerComponent
 * selector; each constructor sets one and fills the other with a fixed value.
 */
using System;

namespace Game
{
[AttributeUsage(AttributeTargets.Property)]
public class DisplayableParameterAttribute : Attribute
{
	public string ParameterId
	{
		get => m_paramId;
		set => m_paramId = value;
	}

	public ParameterHandlerComponent.Selectors Selector
	{
		get => m_selector;
		set => m_selector = value;
	}

	/// <summary>
	/// Id-based use keeps the selector at Default.
	/// </summary>
	public DisplayableParameterAttribute(string paramId)
	{
		ParameterId = paramId;
		Selector = ParameterHandlerComponent.Selectors.Default;
	}

	/// <summary>
	/// ParameterId is set to an empty string here, not left null.
	/// </summary>
	public DisplayableParameterAttribute(ParameterHandlerComponent.Selectors selector)
	{
		Selector = selector;
		ParameterId = "";
	}

	private string m_paramId;
	private ParameterHandlerComponent.Selectors m_selector;
}
}

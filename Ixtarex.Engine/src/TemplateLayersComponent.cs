/*
 * Holds a list of extra template layer names, registered under Game Definition and kept in
 * headless mode.
 */
namespace Ixtarex.Engine
{
	using System.Collections.Generic;

	[KeepInHeadlessModeAttribute( true )]
	[Component( "Game Definition/Template Layers Definition", false )]
	public class TemplateLayersComponent : Component
	{
		public List<string> AdditionalLayerNames { get; set; }
	}
}

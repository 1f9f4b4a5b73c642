/*
 * Names texture sampling filters by how minification, magnification and mip levels are filtered.
 */
namespace Ixtarex.Engine
{
	public enum TextureFilter
	{
		Point,
		MinLinearMagPointMipPoint,
		MinPointMagLinearMipPoint,
		LinearMipPoint,
		PointMipLinear,
		MinLinearMagPointMipLinear,
		MinPointMagLinearMipLinear,
		Linear,
		PointMipNone,
		MinLinearMagPointMipNone,
		MinPointMagLinearMipNone,
		LinearMipNone,
		/// <summary>
		/// Anisotropic leaves a gap, taking 16 rather than following LinearMipNone at 11.
		/// </summary>
		Anisotropic = 16
	}
}

namespace Ixtarex.Engine
{
	/// <summary>
	/// First and LastTexture alias Position and Texture13; TextureCoordinate0, TextureCoordinate13
	/// and PrimaryColor alias Texture0, Texture13 and Color0. Count counts only the real
	/// attributes, because those aliases and Unknown do not advance the numbering.
	/// </summary>
	public enum VertexAttributes
	{
		Position,
		Texture0,
		Texture1,
		Texture2,
		Texture3,
		Texture4,
		Texture5,
		Texture6,
		Texture7,
		Texture8,
		Texture9,
		Texture10,
		Texture11,
		Texture12,
		Texture13,
		Normal,
		Color0,
		Color1,
		Tangent0,
		Tangent1,
		Tangent2,
		Tangent3,
		Binormal0,
		Binormal1,
		Binormal2,
		Binormal3,
		SkinWeights,
		SkinIndices,
		Custom,
		InstanceId,
		Count,
		First = 0,
		LastTexture = 14,
		TextureCoordinate0 = Texture0,
		TextureCoordinate13 = Texture13,
		PrimaryColor = Color0,
		Unknown = -1
	}
}

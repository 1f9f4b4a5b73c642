/*
 * Builds a frame-by-frame 2D animation from a list file: a text list ending in .ifl or a JSON
 * document ending in .json, while any other ending leaves no frames. Both parsers expand each
 * entry into repeated references to one frame object, so the list holds one entry per tick and
 * Length counts them. GetFrame maps a normalized time onto that list, wrapping on whole numbers.
 * Image paths are taken relative to the list file's directory, and their textures come from
 * SpriteManager.
 */
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Globalization;
using JsonFx.Json;

namespace Ixtarex.Engine
{
	public class SequenceAnimation2D : IAnimation2D
	{
		List<Animation2DFrame> Frames = new List<Animation2DFrame>();

		/// <summary>
		/// The pattern is a path, whitespace, then a trailing repeat count; because the path group
		/// is greedy, paths may contain spaces.
		/// </summary>
		static Regex LinePattern = new Regex("^(.+)\\s+(\\d+)$", RegexOptions.Compiled);

		public SequenceAnimation2D(string id, int frameRate, string imageFileListPath)
		{
			Id = id;
			FrameRate = frameRate;

			if (imageFileListPath.EndsWith(".json", System.StringComparison.Ordinal))
			{
				ParseJsonFile(imageFileListPath);
			}
			else if (imageFileListPath.EndsWith(".ifl", System.StringComparison.Ordinal))
			{
				ParseIFLFile(imageFileListPath);
			}
		}

		public override string ToString()
		{
			return Id;
		}

		private void ParseIFLFile(string relativeToDataPath)
		{
			if (TalrolinStream.Exists(relativeToDataPath))
			{
				string parentDirectory = Path.GetDirectoryName(relativeToDataPath);

				Length = 0;
				RequiredSpritePartCount = 1;

				foreach (string line in AssetStream.ReadAllLines(relativeToDataPath))
				{
					// Everything from the first ';' is dropped before matching. E.g. "run.png 3 ;
					// slow" adds the run.png frame three times and adds 3 to Length.
					int index = line.IndexOf(';');
					string content = index != -1 ? line.Substring(0, index) : line;
					content = content.Trim();

					Match m = LinePattern.Match(content);
					if (m != null && m.Groups.Count == 3)
					{
						string filePath = m.Groups[1].Value;
						int repeat = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);

						string absoluteFilePath = Path.Combine(parentDirectory, filePath);
						Animation2DFrame frame = new Animation2DFrame(SpriteManager.CreateFrameTexture(absoluteFilePath));

						for (int i = 0; i < repeat; i++)
						{
							Frames.Add(frame);
						}

						Length += repeat;
					}
				}
			}
			else
			{
				throw new FileNotFoundException(relativeToDataPath);
			}
		}

		private void ParseJsonFile(string relativeToDataPath)
		{
			if (TalrolinStream.Exists(relativeToDataPath))
			{
				string jsonString = AssetStream.ReadAllText(relativeToDataPath);
				string parentDirectory = Path.GetDirectoryName(relativeToDataPath);

				Dictionary<string, object> json = (Dictionary<string, object>)new JsonReader(jsonString).Deserialize();

				object value;
				// Without a "frames" key the animation keeps no frames, and Length keeps its
				// default of 0.
				if (json.TryGetValue("frames", out value))
				{
					Dictionary<string, object>[] frames = (Dictionary<string, object>[])value;


					Length = 0;
					RequiredSpritePartCount = 1;

					// In a first pass, each bone name seen in any frame gets the next index in
					// first-seen order, so every frame shares one bone layout.
					BoneIndices = new Dictionary<string, int>();

					foreach (Dictionary<string, object> frame in frames)
					{
						Dictionary<string, object> bones = (Dictionary<string, object>)frame["bones"];
						foreach (KeyValuePair<string, object> bone in bones)
						{
							if (!BoneIndices.ContainsKey(bone.Key))
							{
								BoneIndices.Add(bone.Key, BoneIndices.Count);
							}
						}
					}

					foreach (Dictionary<string, object> frame in frames)
					{
						string[] images = (string[])frame["images"];
						int[] offset = (int[])frame["offset"];
						int length = (int)frame["length"];
						// Frame entries are read by direct key, so a frame missing images, offset,
						// length or bones throws.
						Dictionary<string, object> bones = (Dictionary<string, object>)frame["bones"];

						List<int> spriteParts = new List<int>();
						foreach (string image in images)
						{
							int spritePart = SpriteManager.CreateFrameTexture(Path.Combine(parentDirectory, image));
							spriteParts.Add(spritePart);
						}

						// Bones are normalized by the first part's texture size only.
						int size = SpriteManager.GetFrameTextureSize(spriteParts.First());

						List<Vector2> bonesVector = null;
						if (BoneIndices.Any())
						{
							bonesVector = Enumerable.Repeat(Vector2.Zero, BoneIndices.Count).ToList();

							foreach (KeyValuePair<string, int> boneIndex in BoneIndices)
							{
								if (bones.TryGetValue(boneIndex.Key, out value))
								{
									int[] bonePixels = (int[])value;
									// The point is centred and Y is flipped upward: with size 64,
									// pixel (48, 16) becomes (0.25, 0.25). Bones absent from this
									// frame stay at zero.
									Vector2 bonePos = new Vector2(bonePixels[0] / (float)size - 0.5f, 0.5f - bonePixels[1] / (float)size);
									bonesVector[boneIndex.Value] = bonePos;
								}
							}
						}

						Animation2DFrame f = new Animation2DFrame(spriteParts, new Vector2(offset[0], offset[1]), bonesVector);
						Frames.AddRange(Enumerable.Repeat(f, length));

						Length += length;

						// This keeps the largest part count of any frame, starting from 1.
						if (spriteParts.Count > RequiredSpritePartCount)
							RequiredSpritePartCount = spriteParts.Count;
					}
				}
			}
			else
			{
				throw new FileNotFoundException(relativeToDataPath);
			}
		}

		public override int FrameRate { get; protected set; }

		public override Dictionary<string, int> BoneIndices { get; protected set; }

		public int Length { get; private set; }

		public int RequiredSpritePartCount { get; private set; }

		public override int GetLength()
		{
			return Length;
		}

		public override int GetRequiredSpritePartCount()
		{
			return RequiredSpritePartCount;
		}

		public override int GetTextureSize()
		{
			// A value of -1 stands for no frames.
			return Frames.Count > 0 ? Frames.First().GetFrameTextureSize() : -1;
		}

		public override Animation2DFrame GetFrame(float normalizedTime)
		{
			if (Frames.Count == 0)
			{
				return null;
			}

			// Exactly 1 returns the last frame; the wrap below would otherwise turn it into frame
			// 0.
			if (normalizedTime == 1)
			{
				return Frames.Last();
			}

			// Only the fractional part counts, so time wraps. With Length 10, both 0.37 and 1.37
			// give index 3, and -0.25 gives 7.
			float f = normalizedTime - GameMath.Floor(normalizedTime);
			int index = (int)(f * Length);

			if (index >= Frames.Count)
			{
				return Frames.Last();
			}
			
			return Frames[index];
		}

		public override void GetBones(HashSet<string> bones)
		{
			if (BoneIndices != null)
			{
				bones.UnionWith(BoneIndices.Keys);
			}
		}
	}
}

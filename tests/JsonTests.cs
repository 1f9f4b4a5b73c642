using System;
using System.Collections.Generic;
using System.IO;
using JsonFx.Json;
using Xunit;

namespace Tests
{
	public class JsonTests
	{
		[Fact]
		public void DatabaseTableFileRoundTrips()
		{
			const string file = "{ \"Units\": { \"Fields\": [\"Id\", \"Hp\", \"Speed\", \"Note\"],\n"
				+ "  \"Rows\": [[\"Knight\", 120, 1.5, null], [\"Archer\", 80, 2, \"ranged\"]] } }";

			var tables = JsonReader.Deserialize<Dictionary<string, Ixtarex.Engine.Database.Table>>(file);
			var again = JsonReader.Deserialize<Dictionary<string, Ixtarex.Engine.Database.Table>>(JsonWriter.Serialize(tables));

			foreach (var units in new[] { tables["Units"], again["Units"] })
			{
				Assert.Equal(new[] { "Id", "Hp", "Speed", "Note" }, units.Fields);
				Assert.Equal(new object[] { "Knight", 120, 1.5, null }, units.Rows[0]);
				Assert.Equal(new object[] { "Archer", 80, 2, "ranged" }, units.Rows[1]);
			}
		}

		[Fact]
		public void TemplateDocumentWrittenToStreamReadsBackAsArraysOfObjects()
		{
			// As SerializerJson.FinishSerialization writes a layer and InitializeDeserializer reads it.
			var doc = new Dictionary<string, object>
			{
				{ "Instances", new object[0] },
				{ "Components", new List<object> { new Dictionary<string, object> { { "Rid", "c1" }, { "ComponentType", "Health" }, { "Max", 2.5f } } } },
			};
			var stream = new MemoryStream();
			var writer = new JsonWriter(stream, new JsonWriterSettings { PrettyPrint = true, Tab = "  ", NewLine = "\n" });
			writer.Write(doc);
			writer.TextWriter.Flush();
			stream.Position = 0;

			var read = new JsonReader(stream, new JsonReaderSettings()).Deserialize() as Dictionary<string, object>;

			Assert.Empty((Array)read["Instances"]);
			var component = Assert.Single((Dictionary<string, object>[])read["Components"]);
			Assert.Equal("Health", component["ComponentType"]);
			Assert.Equal(2.5, component["Max"]);
		}

		[Theory]
		[InlineData("[{\"a\":1},{}]", typeof(Dictionary<string, object>[]))]
		[InlineData("[1, 2]", typeof(int[]))]
		[InlineData("[1, \"a\"]", typeof(object[]))]
		[InlineData("[1, null]", typeof(object[]))]
		[InlineData("3000000000", typeof(long))]
		[InlineData("1e2", typeof(double))]
		public void UntypedReadGivesJsonFxShapes(string json, Type expected)
		{
			Assert.IsType(expected, JsonReader.Deserialize(json));
		}
	}
}

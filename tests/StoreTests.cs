/*
 * Tests the JSON state layer: JObjectState writing along typed property paths and computing
 * removals between two states, and JsonFileStore rewriting plain JSON arrays into marked objects
 * when a file is opened. Arrays are held as objects carrying "$array": true with one property per
 * item id.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using QuareFen.Configuration.Core;
using QuareFen.Configuration.Example;
using Xunit;

namespace QuareFen.Configuration.Tests
{
    public class StoreTests
    {
        /// <summary>
        /// Each tuple names one step of the path and its schema type: Object or Array for a
        /// container to create or enter, Value for the leaf.
        /// </summary>
        private static WriteOperation Write(object value, params (string name, SchemaPropertyType type)[] path) =>
            new WriteOperation(new DynamicPropertyPath(path.Select(p => new PathItem(p.name, p.type))), value);

        [Fact]
        public void JObjectState_writes_values_containers_removals_and_nullable_nulls()
        {
            var state = new JObjectState(new JObject());
            const SchemaPropertyType Value = SchemaPropertyType.Value, Object = SchemaPropertyType.Object, Array = SchemaPropertyType.Array;

            state.Write(Write(1, ("a", Object), ("b", Value)));
            state.Write(Write(2, ("a", Object), ("c", Value)));
            state.Write(Write("x", ("list", Array), ("u1", Value)));
            state.Write(Write("y", ("list", Array), ("u2", Value)));
            // Containers are created on first write and reused afterwards; array items are keyed
            // by id next to the "$array" marker.
            Assert.True(JToken.DeepEquals(JObject.Parse(@"{""a"":{""b"":1,""c"":2},""list"":{""$array"":true,""u1"":""x"",""u2"":""y""}}"), state.JObject));

            state.Write(Write(SpecialValue.RemoveItem, ("list", Array), ("u1", Value)));
            state.Write(Write(SpecialValue.NullableNull, ("a", Object), ("b", Value)));
            state.Write(Write(null, ("a", Object), ("c", Value)));
            // RemoveItem drops item u1, NullableNull keeps b as a JSON null, and a plain null
            // removes c altogether.
            Assert.True(JToken.DeepEquals(JObject.Parse(@"{""a"":{""b"":null},""list"":{""$array"":true,""u2"":""y""}}"), state.JObject));
        }

        [Fact]
        public void Properties_missing_from_a_reloaded_file_are_removed_from_memory()
        {
            var memory = new JObjectState(JObject.Parse(@"{""a"":{""b"":1,""c"":2},""list"":{""$array"":true,""u1"":{""d"":1},""u2"":3}}"));
            var file = new JObjectState(JObject.Parse(@"{""a"":{""b"":1},""list"":{""$array"":true,""u2"":3}}"));

            // The operations remove c and the whole nested item u1 from memory, leaving it equal
            // to the file.
            memory.Apply(JObjectState.GetWriteOperationForRemovedProperties(memory, file));

            Assert.True(JToken.DeepEquals(file.JObject, memory.JObject));
        }

        [Fact]
        public void JsonFileStore_migrates_plain_arrays_at_every_depth()
        {
            var folder = Directory.CreateTempSubdirectory("quarefen-tests").FullName;
            var path = Path.Combine(folder, "settings.json");
            File.WriteAllText(path, @"{""a"":[{""b"":[1,2]}],""c"":{""d"":[]}}");

            using (var store = new JsonFileStore(new ConsoleLogger(), path))
            using (store.Open())
                Assert.Empty(store.Content.Descendants().OfType<JArray>());

            var file = JObject.Parse(File.ReadAllText(path));
            Assert.Empty(file.Descendants().OfType<JArray>());
            // The converted outer array's last property holds its one element, whose inner array b
            // is itself converted.
            var item = (JObject)((JProperty)file["a"].Last).Value;
            // Skipping the marker leaves the item values in their original order.
            Assert.Equal(new[] { 1, 2 }, item["b"].Children<JProperty>().Where(p => p.Name != "$array").Select(p => (int)p.Value));
            Assert.True((bool)file["c"]["d"]["$array"]);
            Directory.Delete(folder, true);
        }
    }
}

using System.Collections.Generic;
using BelvoTo.UnityUtil;
using Newtonsoft.Json;
using UnityEngine;
using Xunit;

namespace App.Tests
{
    public class Shape { public string Name; }
    public class Circle : Shape { public float Radius; }
    public class Board { public List<Shape> Shapes = new List<Shape>(); public Vector3 Origin; }

    public class JsonHelperTests : TestBase
    {
        static readonly JsonHelper.TypeDict Allowed = new JsonHelper.TypeDict(new[] { typeof(Circle) });

        [Fact]
        public void A_graph_with_type_names_round_trips_only_through_allowed_types()
        {
            var board = new Board { Origin = new Vector3(1, 2, 3) };
            board.Shapes.Add(new Circle { Name = "dot", Radius = 2 });
            string json = JsonHelper.ToJson(board);

            Assert.True(JsonHelper.TestForJsonToken(json, JsonToken.PropertyName, "$type"));
            var circle = Assert.IsType<Circle>(JsonHelper.FromJson<Board>(json, Allowed).Shapes[0]);
            Assert.Equal(("dot", 2f), (circle.Name, circle.Radius));
            Assert.Equal(new Vector3(1, 2, 3), JsonHelper.FromJsonBytes<Board>(JsonHelper.ToJsonBytes(board)).Origin);

            var notAllowed = new JsonHelper.TypeDict(new[] { typeof(Board) });
            Assert.Throws<JsonSerializationException>(() => JsonHelper.FromJson<Board>(json, notAllowed));
            Assert.Throws<JsonSerializationException>(() => JsonHelper.FromJson<Board>(json));
        }
    }
}

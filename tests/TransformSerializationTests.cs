/*
 * Checks that TransformData turns a Transform into a byte package and back, and that its updates
 * carry only the parts that changed since the last capture. A missing part is taken from a
 * fallback TransformData, and ids or lengths the reader cannot handle throw.
 */
using System;
using BelvoTo.Serialization.Transformation;
using UnityEngine;
using Xunit;

namespace App.Tests
{
    public class TransformSerializationTests : TestBase
    {
        [Fact]
        public void Transform_bytes_round_trip_and_updates_carry_only_the_changed_parts()
        {
            var source = new GameObject("Source").transform;
            source.localPosition = new Vector3(1, 2, 3);
            source.localRotation = Quaternion.Euler(10, 90, 0);
            source.localScale = new Vector3(2, 2, 2);
            var data = new TransformData(source);

            byte[] bytes = source.ToBytes();
            // The package's first byte alone must give its full length.
            Assert.Equal(TransformData.GetPackageSize(bytes[0]), bytes.Length);
            var copy = new TransformData(bytes);
            Assert.Equal(source.localPosition, copy.LocalPosition);
            // Compared by angle because the Euler-built rotation may not come back bit for bit.
            Assert.True(Quaternion.Angle(source.localRotation, copy.LocalRotation) < 0.01f);
            Assert.Equal(source.localScale, copy.LocalScale);

            // Nothing has moved since the data was captured.
            Assert.Null(data.GetUpdated());
            source.position = new Vector3(5, 0, 0);
            var update = data.GetUpdated();
            Assert.Equal(1, TransformData.GetContentId(update));
            // Each update becomes the new baseline, so asking again with no move gives nothing.
            Assert.Null(data.GetUpdated());

            var target = new GameObject("Target").transform;
            target.localScale = new Vector3(3, 3, 3);
            // Only the position changes; the target's own scale of 3 stays because the update has
            // no scale.
            new TransformData(update.ToBytes()).Apply(target);
            Assert.Equal(new Vector3(5, 0, 0), target.position);
            Assert.Equal(new Vector3(3, 3, 3), target.localScale);
        }

        [Fact]
        public void Missing_parts_come_from_the_fallback_and_unknown_ids_are_refused()
        {
            var fallback = new TransformData(new GameObject().transform);
            var scaleOnly = new TransformData(new byte[] { 100, 0, 0, 64, 64, 0, 0, 64, 64, 0, 0, 64, 64 }, fallback);
            Assert.Equal(new Vector3(3, 3, 3), scaleOnly.LocalScale);
            // Position is not in this package, so it comes from the fallback, a new object at the
            // origin.
            Assert.Equal(Vector3.zero, scaleOnly.LocalPosition);
            // An unknown content id is refused.
            Assert.Throws<ArgumentOutOfRangeException>(() => new TransformData(new byte[] { 2 }));
            var cutShort = new byte[12];
            cutShort[0] = 1;
            // Content id 1, which the position update above carries, needs more than these 12
            // bytes.
            Assert.Throws<IndexOutOfRangeException>(() => new TransformData(cutShort));
        }
    }
}

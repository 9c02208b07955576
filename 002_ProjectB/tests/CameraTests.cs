/*
 * Unit tests of the camera and its frustum, viewport clipping, parented spatials and transform
 * rotations, none of which needs a running game. Each test builds its own objects. AssertMatrix
 * compares two matrices element by element to three decimal places, so small float rounding
 * differences still pass.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Xunit;

namespace ProjectB.Tests
{
    public class CameraTests
    {
        [Fact]
        public void AFreshCameraLooksAlongYWithZUpAndSeesThePostProcessTriangle()
        {
            Camera camera = new Camera();
            Assert.Equal(Vector3.Zero, camera.Position);
            Assert.Equal(Vector3.UnitY, camera.Direction);
            Assert.Equal(Vector3.UnitZ, camera.Up);
            Assert.True(camera.Near < 0.11f);
            Assert.NotNull(camera.Viewport);

            // the renderer's screen-space camera: orthographic, looking down -Z at the triangle at z = -0.11
            camera.Orthographic = true;
            camera.AspectRatio = 1.0f;
            camera.OrthographicHeight = 1.0f;
            camera.LookAt(-Vector3.UnitZ, Vector3.UnitY);
            // The point lies 0.11 in front of a camera at the origin that looks down -Z. It can
            // only be contained because Near is below 0.11, as asserted above.
            Assert.Equal(ContainmentType.Contains, camera.BoundingFrustum.Contains(new Vector3(0, 0, -0.11f)));
        }

        [Fact]
        public void FrustumIsViewTimesProjectionAndFollowsEveryChange()
        {
            Camera camera = new Camera();
            camera.Position = new Vector3(10, 0, 5);
            // Looking from (10,0,5) toward (10,50,5) aims the camera along +Y. Only the direction
            // counts, which is why the expected view can use (10,1,5) as its target.
            camera.LookAt(new Vector3(10, 50, 5), Vector3.UnitZ);
            camera.SetFOV(60.0f);
            camera.Far = 100.0f;
            camera.AspectRatio = 2.0f;
            Assert.Equal(MathHelper.ToRadians(60.0f), camera.FOV, 5);

            Matrix expected = Matrix.CreateLookAt(new Vector3(10, 0, 5), new Vector3(10, 1, 5), Vector3.UnitZ)
                * Matrix.CreatePerspectiveFieldOfView(MathHelper.ToRadians(60.0f), 2.0f, camera.Near, 100.0f);
            AssertMatrix(expected, camera.BoundingFrustum.Matrix);
            // With Far at 100, the point 50 ahead is inside the frustum and the point 150 ahead
            // lies beyond the far plane.
            Assert.Equal(ContainmentType.Contains, camera.BoundingFrustum.Contains(new Vector3(10, 50, 5)));
            Assert.Equal(ContainmentType.Disjoint, camera.BoundingFrustum.Contains(new Vector3(10, 150, 5)));

            // The frustum must follow each change. At y=200 the point at y=250 is 50 ahead. After
            // a half turn about Z the camera looks along -Y, so the point at y=150 is 50 ahead.
            camera.Position = new Vector3(10, 200, 5);
            Assert.Equal(ContainmentType.Contains, camera.BoundingFrustum.Contains(new Vector3(10, 250, 5)));
            camera.Spatial.Rotation = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, MathHelper.Pi);
            Assert.Equal(ContainmentType.Contains, camera.BoundingFrustum.Contains(new Vector3(10, 150, 5)));
        }

        [Fact]
        public void AMatrixFromSetMatrixSurvivesALaterAspectRatio()
        {
            Camera camera = new Camera();
            Matrix view = Matrix.CreateLookAt(new Vector3(0, 0, 50), Vector3.Zero, Vector3.UnitY);
            Matrix projection = Matrix.CreatePerspectiveFieldOfView(0.5f, 1.0f, 10.0f, 90.0f);
            camera.SetMatrix(view, projection);
            // A matrix set directly must survive an aspect ratio change. Only the later LookAt
            // rebuilds the matrix from the camera's own state.
            camera.AspectRatio = 1.777f;
            AssertMatrix(view * projection, camera.BoundingFrustum.Matrix);

            camera.LookAt(new Vector3(0, 1, 0), Vector3.UnitZ);
            Assert.NotEqual(view * projection, camera.BoundingFrustum.Matrix);
        }

        [Fact]
        public void ABoundedViewportIsClippedAtItsParentsEdges()
        {
            // The parent is 400 wide at x=400 and 450 high. The child starts half way in, at
            // 400+200=600 and 225. Its 1.5 extent reaches past the parent's right and bottom
            // edges, so it is cut to 800-600=200 wide and 450-225=225 high.
            Viewport bounded = new ViewportPosition(0.5f, 0.5f, 1.5f, 1.5f).GetBoundedViewport(new Viewport(400, 0, 400, 450));
            Assert.Equal(new Rectangle(600, 225, 200, 225), bounded.Bounds);
        }

        [Fact]
        public void AChildSpatialFollowsItsParentAndGrandparent()
        {
            Spatial grandparent = new Spatial(), parent = new Spatial(), child = new Spatial();
            parent.Parent = grandparent;
            child.Parent = parent;
            child.Position = new Vector3(1, 0, 0);
            Assert.Equal(new Vector3(1, 0, 0), child.Position);
            grandparent.Position = new Vector3(0, 10, 0);
            // Position reads back in world space, so parent offsets add up: (1,0,0) plus the
            // grandparent's (0,10,0), and later plus the parent's (0,0,5).
            Assert.Equal(new Vector3(1, 10, 0), child.Position);
            parent.Position = new Vector3(0, 0, 5);
            Assert.Equal(new Vector3(1, 10, 5), child.Position);

            Transform moved = Transform.Default, offset = Transform.Default;
            moved.Position = new Vector3(1, 2, 3);
            offset.Position = new Vector3(10, 0, 0);
            // ApplyTranslation adds the offset's position, giving (1,2,3)+(10,0,0). Apply with the
            // default rotation adds it again, giving (21,2,3).
            moved.ApplyTranslation(ref offset);
            Assert.Equal(new Vector3(11, 2, 3), moved.Position);
            moved.Apply(ref offset);
            Assert.Equal(new Vector3(21, 2, 3), moved.Position);
        }

        [Fact]
        public void ARotationIsRecoveredFromItsBasis()
        {
            // one rotation for each branch: positive trace, then X, Y and Z the largest on the diagonal
            Quaternion[] rotations =
            {
                Quaternion.CreateFromAxisAngle(Vector3.Normalize(new Vector3(0.2f, 0.3f, 1)), 0.5f),
                Quaternion.CreateFromAxisAngle(Vector3.Normalize(new Vector3(1, 0.3f, 0.2f)), 2.5f),
                Quaternion.CreateFromAxisAngle(Vector3.Normalize(new Vector3(0.2f, 1, 0.3f)), 2.5f),
                Quaternion.CreateFromAxisAngle(Vector3.Normalize(new Vector3(0.3f, 0.2f, 1)), 2.5f),
            };
            foreach (Quaternion rotation in rotations)
            {
                Matrix m = Matrix.CreateFromQuaternion(rotation);
                Transform transform = Transform.Default;
                // SetRotation receives the matrix's third, first and second columns. The
                // quaternion it derives must rebuild the same matrix.
                transform.SetRotation(new Vector3(m.M13, m.M23, m.M33), new Vector3(m.M11, m.M21, m.M31), new Vector3(m.M12, m.M22, m.M32));
                AssertMatrix(m, Matrix.CreateFromQuaternion(transform.Rotation));
            }
        }

        private static void AssertMatrix(Matrix expected, Matrix actual)
        {
            float[] e = { expected.M11, expected.M12, expected.M13, expected.M14, expected.M21, expected.M22, expected.M23, expected.M24,
                          expected.M31, expected.M32, expected.M33, expected.M34, expected.M41, expected.M42, expected.M43, expected.M44 };
            float[] a = { actual.M11, actual.M12, actual.M13, actual.M14, actual.M21, actual.M22, actual.M23, actual.M24,
                          actual.M31, actual.M32, actual.M33, actual.M34, actual.M41, actual.M42, actual.M43, actual.M44 };
            for (int i = 0; i < 16; i++)
            {
                Assert.Equal(e[i], a[i], 3);
            }
        }
    }
}

/*
 * Builds WPF triangle meshes for two solids and wraps each one in a GeometryModel3D with the given
 * material. MakeSingleMeshSphere first lays out vertices from pole to pole in latitude rings. It
 * then stitches them into a top fan, bands of quads and a bottom fan, and this depends on the
 * ring-by-ring index order. Cube works out the other four corners of a parallelepiped from four
 * given ones and gives each face its own four vertices.
 */
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Visualizator
{
    public static class Generator
    {
        /// <summary>
        /// Vertex 0 is the top pole, followed by numPhi - 1 rings of numTheta points each, then the
        /// bottom pole. That makes 2 + (numPhi - 1) * numTheta positions and 2 * numTheta * (numPhi
        /// - 1) triangles; numPhi = 4 and numTheta = 3 give 11 and 18. The cap fans index the first
        /// and last ring, so numPhi must be at least 2.
        /// </summary>
        public static GeometryModel3D MakeSingleMeshSphere(Material material, double radius, int numPhi, int numTheta, Point3D center)
        {
            var mesh = new MeshGeometry3D
                           {
                               Positions = new Point3DCollection(3), 
                               TriangleIndices = new Int32Collection(3)
                           };

            double dphi = System.Math.PI / numPhi;
            double dtheta = 2 * System.Math.PI / numTheta;
            mesh.Positions.Add(new Point3D(center.X, center.Y + radius, center.Z));
            
            double phi = System.Math.PI / 2 - dphi;
            for (var i = 1; i <= numPhi - 1; i++)
            {
                // phi is the latitude from the equator, stepping from just below the top pole down
                // to -PI/2 + dphi. Here y holds the ring's horizontal radius and r its height
                // above the center.
                double y = radius * System.Math.Cos(phi);
                double r = radius * System.Math.Sin(phi);
                double theta = 0;

                for (var j = 1; j <= numTheta; j++)
                {
                    mesh.Positions.Add(new Point3D(center.X + y * System.Math.Cos(theta), center.Y + r, center.Z - y * System.Math.Sin(theta)));
                    theta += dtheta;
                }

                phi -= dphi;
            }

            mesh.Positions.Add(new Point3D(center.X, center.Y - radius, center.Z));
          
            // Top fan: last1 starts at the ring's final point, so the wrap-around triangle (0,
            // numTheta, 1) comes first, then (0, 1, 2) and so on around the first ring.
            int last1 = numTheta;
            int last2 = 1;
            int firstj;
         
            for (var j = 1; j <= numTheta; j++)
            {
                mesh.TriangleIndices.Add(0);
                mesh.TriangleIndices.Add(last1);
                mesh.TriangleIndices.Add(last2);
                last1 = last2;
                last2 += 1;
            }

            // Each pass joins ring i, starting at firstj, to ring i + 1, starting at secondj, with
            // two triangles per quad. last1 and last2 begin at the final points of the two rings,
            // so the first quad is the one across the seam.
            for (var i = 0; i <= numPhi - 3; i++)
            {
                firstj = 1 + i * numTheta;
                int secondj = firstj + numTheta;
                last1 = secondj - 1;
                last2 = last1 + numTheta;

                for (var j = 0; j <= numTheta - 1; j++)
                {
                    mesh.TriangleIndices.Add(last1);
                    mesh.TriangleIndices.Add(last2);
                    mesh.TriangleIndices.Add(secondj);

                    mesh.TriangleIndices.Add(last1);
                    mesh.TriangleIndices.Add(secondj);
                    mesh.TriangleIndices.Add(firstj);

                    last1 = firstj;
                    last2 = secondj;
                    firstj += 1;
                    secondj += 1;
                }
            }
            
            // The bottom pole is the last position. last1 starts at the final point of the last
            // ring and last2 at its first, so this fan also starts at the seam.
            firstj = mesh.Positions.Count - 1;
            last1 = firstj - 1;
            last2 = firstj - numTheta;

            for (var j = 1; j <= numTheta; j++)
            {
                mesh.TriangleIndices.Add(last1);
                mesh.TriangleIndices.Add(firstj);
                mesh.TriangleIndices.Add(last2);
                last1 = last2;
                last2 += 1;
            }

            var model = new GeometryModel3D(mesh, material);
            return model;
        }

        public static GeometryModel3D Cube(Material material, Point3D a, Point3D b, Point3D c, Point3D e)
        {
	        // d completes the base parallelogram a-b-c-d, with b adjacent to both a and c. g, h
	        // and k are b, c and d moved by e - a, so the solid is a parallelepiped, and a cube
	        // only when the inputs make one.
	        Point3D d = c - b + a; Point3D g = e - a + b;
	        Point3D h = e - a + c; Point3D k = e - b + c;

            // Each face lists its own four corners in order around the face, 24 positions in all,
            // so no vertex is shared and the normals WPF generates stay per face.
            var mesh = new MeshGeometry3D {Positions = new Point3DCollection(3), TriangleIndices = new Int32Collection(3)};
            mesh.Positions.Add(a);
            mesh.Positions.Add(d);
            mesh.Positions.Add(c);
            mesh.Positions.Add(b);
            
            mesh.Positions.Add(a);
            mesh.Positions.Add(b);
            mesh.Positions.Add(g);
            mesh.Positions.Add(e);
            
            mesh.Positions.Add(b);
            mesh.Positions.Add(c);
            mesh.Positions.Add(h);
            mesh.Positions.Add(g);
            
            mesh.Positions.Add(k);
            mesh.Positions.Add(h);
            mesh.Positions.Add(c);
            mesh.Positions.Add(d);
            
            mesh.Positions.Add(e);
            mesh.Positions.Add(k);
            mesh.Positions.Add(d);
            mesh.Positions.Add(a);
            
            mesh.Positions.Add(k);
            mesh.Positions.Add(e);
            mesh.Positions.Add(g);
            mesh.Positions.Add(h);

            // For each face with corners v0..v3 the triangles are (v2, v1, v0) and (v0, v3, v2);
            // the second loop uses i % 4 to turn 4 into 0. Both triangles run against the listed
            // order and share the v0-v2 diagonal.
            for (int j = 0; j < 6; j++)
            {
                for (int i = 2; i >= 0; i--) mesh.TriangleIndices.Add(j * 4 + i);
                for (int i = 4; i > 1; i--) mesh.TriangleIndices.Add(j * 4 + i % 4);
            }
            
            return new GeometryModel3D(mesh, material);
        }
    }
}

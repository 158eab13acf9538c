/*
 * Builds a placed tree of the product structure and marks which elements lie near a selection. The
 * constructor chooses the reference boxes: either boxed elements whose key equals SelectedKey, or
 * a single box built from AssemblySpace. The recursive NeighborhoodTreeElement constructor then
 * fills the selected, geometry and all-element lists, and CheckNeighborhood runs last. That check
 * moves each geometry box into the frame of each reference box and marks it, together with its
 * ancestors, when it overlaps or lies completely inside. IsNeigbourInstance and
 * IsNeigbourReference then answer lookups against these marks.
 */
using PwbArasCommon;
using System;
using System.Collections.Generic;

namespace PwbServerAddin.Base
{
    internal class NeighborhoodTree
    {
        /// <summary>
        /// Only two rows are read: [0,0..2] is the minimum corner and [1,0..2] the maximum corner;
        /// null means the reference boxes come from SelectedKey instead.
        /// </summary>
        double[,] _AssemblySpace;  // min.x/y/z  max.x/y/z
        /// <summary>
        /// Reference boxes; each one is compared against every geometry element in
        /// CheckNeighborhood.
        /// </summary>
        List<NeighborhoodTreeElement> _SelectedElements = new List<NeighborhoodTreeElement>();
        /// <summary>
        /// Every tree element that got a bounding box, including selected ones taken from the tree.
        /// </summary>
        List<NeighborhoodTreeElement> _GeometryElements = new List<NeighborhoodTreeElement>();
        /// <summary>
        /// Every tree element in pre-order from the root, searched by both lookup methods.
        /// </summary>
        List<NeighborhoodTreeElement> _AllElements = new List<NeighborhoodTreeElement>();
        string _SelectedKey;
        NeighborhoodTreeElement _Tree;
        protected TempFileWriter _Log;

        /// <summary>
        /// clearance widens every reference box on all sides, and compleatlyIn chooses the
        /// containment test over the overlap test.
        /// </summary>
        public NeighborhoodTree(ref PdmTree tree, ref IDictionary<string, NeighborhoodPartCadSubTree> nonBomChildren, string RootKey, string SelectedKey, double clearance, bool compleatlyIn, ref TempFileWriter Log, double[,] AssemblySpace = null)
        {
            this._Log = Log;

            this._Log.WriteLine("NeighborhoodTree", true);

            this._AssemblySpace = AssemblySpace;
            // Identity 4x4 matrix, so the root sits at the origin and every child position is
            // built from it.
            MatrixNumeric m1 = new MatrixNumeric();
            if (AssemblySpace == null) 
            {
                this._SelectedKey = SelectedKey;
            }
            else 
            { 
                // The key is cleared so the box built from the assembly space acts as the
                // reference instead of a selected part.
                this._SelectedKey = "";
                NeighborhoodTreeElement nte1 = new NeighborhoodTreeElement(this._AssemblySpace, ref this._Log);
                this._SelectedElements.Add(nte1);
            }

            // The recursion adds elements to the three lists passed by ref, so they are complete
            // before the check below reads them.
            this._Tree = new NeighborhoodTreeElement(ref tree, ref nonBomChildren, RootKey, m1, 0, "", this._SelectedKey, ref this._SelectedElements, ref this._GeometryElements, ref this._AllElements, ref this._Log);

            // Must run after the tree is built, since it only walks the lists filled above.
            this.CheckNeighborhood(clearance, compleatlyIn);
        }

        /// <summary>
        /// Rechnet die Mittelpunkte im das aktuelle Koordinatensystem um
        /// </summary>
        void PrepareGeometryElements()
        {
            // Recomputes every geometry box from its raw bounding box and Position, restoring
            // centers and axes that an earlier CheckNeighborhood pass rewrote into another frame.
            foreach (NeighborhoodTreeElement geometryElement in this._GeometryElements)
            {
                for (int i = 0; i < 3; i++)
                {
                    // Center and half edge in local box coordinates; e.g. min (0,0,0) and max
                    // (4,2,2) give center (2,1,1) and half edges (2,1,1).
                    geometryElement.SetMpkt(i, (geometryElement.BoxMax[i] + geometryElement.BoxMin[i]) / 2.0);
                    geometryElement.SetKante(i, (geometryElement.BoxMax[i] - geometryElement.BoxMin[i]) / 2.0);
                    // Axis k takes Position[i,k] for i = 0..2; with the identity matrix the axes
                    // are the unit vectors.
                    geometryElement.SetRichtung_x(i, geometryElement.Position[i,0]);
                    geometryElement.SetRichtung_y(i, geometryElement.Position[i,1]);
                    geometryElement.SetRichtung_z(i, geometryElement.Position[i,2]);
                }

                double[] tempMpkt = new double[3] { 0,0,0};
                
                // Applies Position to the local center: Position[k,0..2] weight the center
                // components and Position[k,3] adds the offset, so the identity leaves the center
                // unchanged.
                tempMpkt[0] = geometryElement.Position[0, 0] * geometryElement.Mpkt[0] + geometryElement.Position[0, 1] * geometryElement.Mpkt[1] + geometryElement.Position[0,2] * geometryElement.Mpkt[2] + geometryElement.Position[0, 3];
                tempMpkt[1] = geometryElement.Position[1, 0] * geometryElement.Mpkt[0] + geometryElement.Position[1, 1] * geometryElement.Mpkt[1] + geometryElement.Position[1,2] * geometryElement.Mpkt[2] + geometryElement.Position[1, 3];
                tempMpkt[2] = geometryElement.Position[2, 0] * geometryElement.Mpkt[0] + geometryElement.Position[2, 1] * geometryElement.Mpkt[1] + geometryElement.Position[2,2] * geometryElement.Mpkt[2] + geometryElement.Position[2, 3];
                
                // A new array is built first because each of the three sums still reads all of the
                // old center.
                geometryElement.Mpkt = tempMpkt;
                
            }
        }

        /// <summary>
        /// Pr¸ft, welche Teile in dem durch die selektierten teile aufgespannten Raum befinden; 
        /// ist ein Element teilweise drin, wird es komplett ¸bernommen (incl. seiner Unterstruktur)
        /// </summary>
       void CheckNeighborhood(double clearence, bool CompletelyIn)
        {
            //for all selected mark neigbor
            foreach (NeighborhoodTreeElement selectedTreeElement in this._SelectedElements)
            {
                // Runs again for each reference box because the loop below rewrites geometry
                // centers and axes into the current reference frame. It also resets a selected
                // tree element's own Kante, so clearance is not added twice.
                this.PrepareGeometryElements();

                for (int i = 0; i < 3; i++)
                {
                    // Widens the reference box by the clearance on every side; e.g. half edges
                    // (1,1,1) with clearance 0.5 become (1.5,1.5,1.5).
                    selectedTreeElement.SetKante(i, selectedTreeElement.Kante[i] + clearence);
                }

                //mark as neigbor
                this._Log.WriteLine("Set selected as Neighbour", true);
                // Marking before the loop also marks all ancestors and makes the loop skip the
                // reference element itself, so its center and axes are not rewritten while it
                // serves as reference.
                selectedTreeElement.SetNeigbour();

                // check each geom space
                this._Log.WriteLine("Check Neigborhood for current selected", true);
                foreach (NeighborhoodTreeElement geometryElement in this._GeometryElements)
                {
                    // Elements already marked, as ancestors or by an earlier reference box, are
                    // skipped and keep their mark.
                    if (!geometryElement.IsNeigbour)
                    {
                        NeighborhoodTreeElement ne_t1 = new NeighborhoodTreeElement();
                        double[] d_t = new double[3];

                        int i = 0;
                        int j = 0;

                        // Projects the geometry center onto the three reference axes.
                        ne_t1.Mpkt[0] = selectedTreeElement.Richtung_x[0] * geometryElement.Mpkt[0] + selectedTreeElement.Richtung_x[1] * geometryElement.Mpkt[1] + selectedTreeElement.Richtung_x[2] * geometryElement.Mpkt[2];
                        ne_t1.Mpkt[1] = selectedTreeElement.Richtung_y[0] * geometryElement.Mpkt[0] + selectedTreeElement.Richtung_y[1] * geometryElement.Mpkt[1] + selectedTreeElement.Richtung_y[2] * geometryElement.Mpkt[2];
                        ne_t1.Mpkt[2] = selectedTreeElement.Richtung_z[0] * geometryElement.Mpkt[0] + selectedTreeElement.Richtung_z[1] * geometryElement.Mpkt[1] + selectedTreeElement.Richtung_z[2] * geometryElement.Mpkt[2];

                        // Projects the reference center onto the same axes.
                        d_t[0] = selectedTreeElement.Richtung_x[0] * selectedTreeElement.Mpkt[0] + selectedTreeElement.Richtung_x[1] * selectedTreeElement.Mpkt[1] + selectedTreeElement.Richtung_x[2] * selectedTreeElement.Mpkt[2];
                        d_t[1] = selectedTreeElement.Richtung_y[0] * selectedTreeElement.Mpkt[0] + selectedTreeElement.Richtung_y[1] * selectedTreeElement.Mpkt[1] + selectedTreeElement.Richtung_y[2] * selectedTreeElement.Mpkt[2];
                        d_t[2] = selectedTreeElement.Richtung_z[0] * selectedTreeElement.Mpkt[0] + selectedTreeElement.Richtung_z[1] * selectedTreeElement.Mpkt[1] + selectedTreeElement.Richtung_z[2] * selectedTreeElement.Mpkt[2];

                        for (i = 0; i <= 2; i++)
                        {
                            // The difference is the offset between the two centers along the
                            // reference axes; both tests below read it as the geometry element's
                            // Mpkt.
                            geometryElement.SetMpkt(i, ne_t1.Mpkt[i] - d_t[i]);
                        }

                        // Each entry is the dot product of one reference axis with one geometry
                        // axis, so Richtung_a[k] ends up as geometry axis a expressed along
                        // reference axis k.
                        ne_t1.SetRichtung_x(0, selectedTreeElement.Richtung_x[0] * geometryElement.Richtung_x[0] + selectedTreeElement.Richtung_x[1] * geometryElement.Richtung_x[1] + selectedTreeElement.Richtung_x[2] * geometryElement.Richtung_x[2]);
                        ne_t1.SetRichtung_y(0, selectedTreeElement.Richtung_x[0] * geometryElement.Richtung_y[0] + selectedTreeElement.Richtung_x[1] * geometryElement.Richtung_y[1] + selectedTreeElement.Richtung_x[2] * geometryElement.Richtung_y[2]);
                        ne_t1.SetRichtung_z(0, selectedTreeElement.Richtung_x[0] * geometryElement.Richtung_z[0] + selectedTreeElement.Richtung_x[1] * geometryElement.Richtung_z[1] + selectedTreeElement.Richtung_x[2] * geometryElement.Richtung_z[2]);

                        ne_t1.SetRichtung_x(1, selectedTreeElement.Richtung_y[0] * geometryElement.Richtung_x[0] + selectedTreeElement.Richtung_y[1] * geometryElement.Richtung_x[1] + selectedTreeElement.Richtung_y[2] * geometryElement.Richtung_x[2]);
                        ne_t1.SetRichtung_y(1, selectedTreeElement.Richtung_y[0] * geometryElement.Richtung_y[0] + selectedTreeElement.Richtung_y[1] * geometryElement.Richtung_y[1] + selectedTreeElement.Richtung_y[2] * geometryElement.Richtung_y[2]);
                        ne_t1.SetRichtung_z(1, selectedTreeElement.Richtung_y[0] * geometryElement.Richtung_z[0] + selectedTreeElement.Richtung_y[1] * geometryElement.Richtung_z[1] + selectedTreeElement.Richtung_y[2] * geometryElement.Richtung_z[2]);

                        ne_t1.SetRichtung_x(2, selectedTreeElement.Richtung_z[0] * geometryElement.Richtung_x[0] + selectedTreeElement.Richtung_z[1] * geometryElement.Richtung_x[1] + selectedTreeElement.Richtung_z[2] * geometryElement.Richtung_x[2]);
                        ne_t1.SetRichtung_y(2, selectedTreeElement.Richtung_z[0] * geometryElement.Richtung_y[0] + selectedTreeElement.Richtung_z[1] * geometryElement.Richtung_y[1] + selectedTreeElement.Richtung_z[2] * geometryElement.Richtung_y[2]);
                        ne_t1.SetRichtung_z(2, selectedTreeElement.Richtung_z[0] * geometryElement.Richtung_z[0] + selectedTreeElement.Richtung_z[1] * geometryElement.Richtung_z[1] + selectedTreeElement.Richtung_z[2] * geometryElement.Richtung_z[2]);

                        // Copied only after all nine products are computed, since those products
                        // still read the old geometry axes.
                        for (j = 0; j < 3; j++)
                        {
                            geometryElement.SetRichtung_x(j, ne_t1.Richtung_x[j]);
                            geometryElement.SetRichtung_y(j, ne_t1.Richtung_y[j]);
                            geometryElement.SetRichtung_z(j, ne_t1.Richtung_z[j]);
                        }

                        // completelyIn = 0 --> let the element itself or a part of it stick out of the space
                        // completelyIn = 1 --> the element has to be inside the space
                        if (CompletelyIn ) // complete in
                        {
                            // SetNeigbour also marks all ancestors, so an assembly becomes a
                            // neighbour as soon as any boxed descendant does.
                            if( CheckCompletelyIn(geometryElement, selectedTreeElement))
                            {
                                geometryElement.SetNeigbour();
                            }
                        }
                        else if (CheckOverlap(geometryElement, selectedTreeElement))
                        {
                            geometryElement.SetNeigbour();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Separating-axis test for two oriented boxes, with geometricSpace already expressed in
        /// assemblySpace's frame. It returns false at the first of 15 candidate axes that separates
        /// them: 3 reference axes, 3 geometry axes and 9 cross products.
        /// </summary>
        bool CheckOverlap (NeighborhoodTreeElement geometricSpace, NeighborhoodTreeElement assemblySpace) 
        {
            // richtung[a,k] holds component k of geometry axis a.
            MatrixNumeric richtung = new MatrixNumeric();
            MatrixNumeric kante = new MatrixNumeric();

            richtung[0, 0] = geometricSpace.Richtung_x[0];
            richtung[0, 1] = geometricSpace.Richtung_x[1];
            richtung[0, 2] = geometricSpace.Richtung_x[2];
            richtung[1, 0] = geometricSpace.Richtung_y[0];
            richtung[1, 1] = geometricSpace.Richtung_y[1];
            richtung[1, 2] = geometricSpace.Richtung_y[2];
            richtung[2, 0] = geometricSpace.Richtung_z[0];
            richtung[2, 1] = geometricSpace.Richtung_z[1];
            richtung[2, 2] = geometricSpace.Richtung_z[2];

            // Absolute values plus a tiny tolerance, so near-parallel axes, whose cross products
            // are almost zero, do not report a separation because of rounding.
            kante[0, 0] = this.DAbs(richtung[0, 0]) + 0.0000000001;
            kante[0, 1] = this.DAbs(richtung[0, 1]) + 0.0000000001;
            kante[0, 2] = this.DAbs(richtung[0, 2]) + 0.0000000001;
            kante[1, 0] = this.DAbs(richtung[1, 0]) + 0.0000000001;
            kante[1, 1] = this.DAbs(richtung[1, 1]) + 0.0000000001;
            kante[1, 2] = this.DAbs(richtung[1, 2]) + 0.0000000001;
            kante[2, 0] = this.DAbs(richtung[2, 0]) + 0.0000000001;
            kante[2, 1] = this.DAbs(richtung[2, 1]) + 0.0000000001;
            kante[2, 2] = this.DAbs(richtung[2, 2]) + 0.0000000001;

            int i = 0;
            // x1-  y1-  z1-		d[i] <= x1+ y1+ z1+
            for (i = 0; i < 3; i++)
            {
                // Projection radius of the geometry box on reference axis i; an unrotated box with
                // half edges (1,1,1) gives about 1.
                double h1 = kante[0, i] * geometricSpace.Kante[0] + kante[1, i] * geometricSpace.Kante[1] + kante[2, i] * geometricSpace.Kante[2];

                // Separated when the offset along axis i exceeds both radii; e.g. reference half
                // edge 1 and offset 3 give 3 > 2 and return false, while offset 1.5 passes.
                if ( this.DAbs(geometricSpace.Mpkt[i]) > (assemblySpace.Kante[i] + h1))
                {
                    return false;
                }
            }

            // x2-  y2-  z2-		d[0] * r[i][0] + d[1] * r[i][1] + d[2] * r[i][2] <= x2+ y2+ z2+
            for (i = 0; i < 3; i++)
            {
                // Same test on geometry axis i: the offset projected onto it is compared with its
                // own half edge plus the reference box's projected radius.
                if (this.DAbs(geometricSpace.Mpkt[0] * richtung[i, 0] + geometricSpace.Mpkt[1] * richtung[i, 1] + geometricSpace.Mpkt[2] * richtung[i, 2]) > (geometricSpace.Kante[i] + kante[i, 0] * assemblySpace.Kante[0] + kante[i, 1] * assemblySpace.Kante[1] + kante[i, 2] * assemblySpace.Kante[2]))
                {
                    return false;
                }
            }

            for (i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    // Radius sum on the cross product of one reference axis and one geometry axis;
                    // the cyclic indexes (j+1)%3 and (j+2)%3 pick the two other components, e.g. 1
                    // and 2 for j = 0.
                    double h2 = assemblySpace.Kante[(j + 1) % 3] * kante[i, (j + 2) % 3] + assemblySpace.Kante[(j + 2) % 3] * kante[i, (j + 1) % 3] + geometricSpace.Kante[(i + 1) % 3] * kante[(i + 2) % 3, j] + geometricSpace.Kante[(i + 2) % 3] * kante[(i + 1) % 3, j];

                    if( this.DAbs(geometricSpace.Mpkt[(j + 2) % 3] * richtung[i, (j + 1) % 3] - geometricSpace.Mpkt[(j + 1) % 3] * richtung[i, (j + 2) % 3]) > h2)
                    {
                        return false;
                    }
                }
            }

            // No separating axis was found. Boxes that only touch also count as overlapping,
            // because every test uses a strict greater-than.
            return true ;
        }

        /// <summary>
        /// Checks containment along the three reference axes only: for each axis, the offset plus
        /// the geometry box's projected radius must not exceed the reference half edge.
        /// </summary>
        bool CheckCompletelyIn(NeighborhoodTreeElement geometricSpace, NeighborhoodTreeElement assemblySpace)
        {
            MatrixNumeric richtung = new MatrixNumeric();
            MatrixNumeric kante = new MatrixNumeric();

            richtung[0, 0] = geometricSpace.Richtung_x[0];
            richtung[0, 1] = geometricSpace.Richtung_x[1];
            richtung[0, 2] = geometricSpace.Richtung_x[2];
            richtung[1, 0] = geometricSpace.Richtung_y[0];
            richtung[1, 1] = geometricSpace.Richtung_y[1];
            richtung[1, 2] = geometricSpace.Richtung_y[2];
            richtung[2, 0] = geometricSpace.Richtung_z[0];
            richtung[2, 1] = geometricSpace.Richtung_z[1];
            richtung[2, 2] = geometricSpace.Richtung_z[2];

            kante[0, 0] = this.DAbs(richtung[0,0])+0.0000000001;
            kante[0, 1] = this.DAbs(richtung[0,1])+0.0000000001;
            kante[0, 2] = this.DAbs(richtung[0,2])+0.0000000001;
            kante[1, 0] = this.DAbs(richtung[1,0])+0.0000000001;
            kante[1, 1] = this.DAbs(richtung[1,1])+0.0000000001;
            kante[1, 2] = this.DAbs(richtung[1,2])+0.0000000001;
            kante[2, 0] = this.DAbs(richtung[2,0])+0.0000000001;
            kante[2, 1] = this.DAbs(richtung[2,1])+0.0000000001;
            kante[2, 2] = this.DAbs(richtung[2,2])+0.0000000001;

            int i = 0;
            // x1+ y1+ z1+		   d[i] <=x1-+y1-+z1-
            for (i = 0; i < 3; i++)
            {
                // E.g. reference half edges (5,5,5) and an unrotated geometry box with half edges
                // (1,1,1): offset (3,0,0) gives 4 ≤ 5 and passes, while offset (4.5,0,0) gives 5.5
                // and returns false. A box exactly flush with a face fails by the added tolerance.
                if( assemblySpace.Kante[i] < this.DAbs(geometricSpace.Mpkt[i]) + kante[0, i] * geometricSpace.Kante[0] + kante[1, i] * geometricSpace.Kante[1] + kante[2, i] * geometricSpace.Kante[2] )
                {
                    return false;
                }   
            }

            return true;
        }

        /// <summary>
        /// Plain absolute value.
        /// </summary>
        double DAbs(double value)
        {
            if (value < 0)
                return -1 * value;
            else
                return value;
        }

        /// <summary>
        /// Returns true if instance belongs to the neigborhood
        /// </summary>
        public bool IsNeigbourInstance(string Key, string InstanceName, ref NeighborhoodTreeElement parent, ref NeighborhoodTreeElement child)
        {
            this._Log.WriteLine("IsNeigbourInstance", true);
            this._Log.WriteLine("key: "+Key+ " Instancename: "+ InstanceName, true);

            // Scans every element. A marked match returns true at once with both refs cleared. An
            // unmarked match stores the element in child and its parent in parent (parent stays as
            // passed when there is none), and the scan continues. After a false result the refs
            // therefore hold the last unmarked match, or their incoming values if nothing matched.
            foreach( NeighborhoodTreeElement element in this._AllElements )
            {
                // Key and InstanceName must not be null, since Equals is called on them.
                if ( Key.Equals( element.Key) && InstanceName.Equals(element.Instancename) )
                {
                    if( !element.IsNeigbour)
                    {
                       child = element;
                       NeighborhoodTreeElement parent2 = element.ParentTreeElement;
                            if( parent2 != null )
                            {
                                parent = parent2; 
                            }
                    }
                    else
                    {
                        parent = null;
                        child = null;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true if a reference belongs to the neigborhood
        /// </summary>
        public bool IsNeigbourReference(string Key)
        {
            this._Log.WriteLine("IsNeigbourReference", true);
            this._Log.WriteLine("key: " + Key, true);

            // True when any marked element has this key, whatever its instance name.
            foreach (NeighborhoodTreeElement element in this._AllElements)
            {
                if ( element.IsNeigbour && Key.Equals(element.Key) )
                {
                    return true;                
                }
            }
            return false;
        }

        public Boolean IsSelectedInContext()
        {
            // With an assembly space this is always true; otherwise it is true only when an
            // element with the selected key had a bounding box.
            return this._SelectedElements.Count > 0;
        }
    }
}

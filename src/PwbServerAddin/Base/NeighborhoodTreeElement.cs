/*
 * Represents one placed instance in the product structure, built recursively from a PdmTree. Each
 * constructor call resolves its PdmObject and creates one child per local transformation of each
 * outgoing relation. It also carries its position down by combining the parent's position with the
 * relation matrix. Leaf elements, and NX items flagged with 3D data, read a bounding box from a
 * file item. Boxed elements join the geometry list, and also the selected list when their key
 * matches the selected key. A part without a box can instead get a child subtree from
 * nonBomChildren. NeighborhoodTree later fills centers, half edges and axes through the setters
 * and marks neighbours, which spread to all ancestors.
 */
using PwbArasCommon;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PwbServerAddin.Base
{
    
    internal class NeighborhoodTreeElement
    {
        private PdmObject _PdmObj;
        private List< PdmRelation>  _PdmRels;
        /// <summary>
        /// Accumulated placement of this instance: the root's identity combined with every
        /// ancestor's local matrix.
        /// </summary>
        private MatrixNumeric _Position;
        protected TempFileWriter _Log;
        private string _InstanceName;
        private string _Key;
        private NeighborhoodTreeElement _Parent;
        private List<NeighborhoodTreeElement> _Children = new List<NeighborhoodTreeElement>();
        /// <summary>
        /// Stay null until a bounding box is parsed or the assembly-space constructor fills them.
        /// </summary>
        double[] _BoxMin;
        double[] _BoxMax;
    
        /// <summary>
        /// Center, half edges and the three axes; NeighborhoodTree fills these and rewrites them
        /// into each reference box's frame during its checks.
        /// </summary>
        double[] _Mpkt = new double[3];
        double[] _Kante = new double[3];
        double[] _Richtung_x = new double[3];
        double[] _Richtung_y = new double[3];
        double[] _Richtung_z = new double[3];
        /// <summary>
        /// Set only after all six box properties were found and parsed.
        /// </summary>
        bool _has_box;
        bool _is_neigbor;
        /// <summary>
        /// Index of this element's matrix within its relation's transformation list; the root is
        /// given 0.
        /// </summary>
        int _matrixIndex = -1;
       

        /// <summary>
        /// Only the five three-element arrays are allocated; NeighborhoodTree uses such an instance
        /// as scratch storage for products.
        /// </summary>
        public NeighborhoodTreeElement()
        { }

        /// <summary>
        /// Builds a reference box with no key, parent or PdmObject from a 2x3 array of min and max
        /// corners. With the identity Position the axes are the unit vectors; e.g. min (0,0,0) and
        /// max (10,4,2) give center (5,2,1) and half edges (5,2,1).
        /// </summary>
        public NeighborhoodTreeElement(double[,]  AssemblSpace,  ref TempFileWriter Log)
        {
            this._Log = Log;

            _BoxMin = new double[] { AssemblSpace[0, 0], AssemblSpace[0, 1], AssemblSpace[0, 2] };
            _BoxMax = new double[] { AssemblSpace[1, 0], AssemblSpace[1, 1], AssemblSpace[1, 2] };

            _Position = new MatrixNumeric();
            for( int i = 0; i < 3; i++)
            {
                SetMpkt(i, (BoxMax[i] + BoxMin[i])/2.0);
                SetKante(i, (BoxMax[i] - BoxMin[i])/2.0);
                
                SetRichtung_x(i, Position[i, 0]);
                SetRichtung_y(i, Position[i, 1]);
                SetRichtung_z(i, Position[i, 2]);
            }
        }

        /// <summary>
        /// The three lists and the log are shared by the whole recursion; each call adds itself to
        /// allElements and, when it has a box, to the other lists.
        /// </summary>
        public NeighborhoodTreeElement(ref PdmTree tree , ref IDictionary<string, NeighborhoodPartCadSubTree> nonBomChildren, string key, MatrixNumeric position, int MatrixIndex, string  currentInstanceName, string selectedKey, ref List<NeighborhoodTreeElement> selectedList, ref List< NeighborhoodTreeElement> geometryElements, ref List<NeighborhoodTreeElement> allElements, ref TempFileWriter log)
        {
            this._Log = log;
            this._Log.WriteLine("NeighborhoodTreeElement Key: " + key + "  InstanceName: "+ currentInstanceName, true );

            _Key = key;
            _Parent = null;
            _has_box = false;
            _matrixIndex = MatrixIndex;
            _InstanceName = currentInstanceName;

            this._PdmObj = tree.GetPdmObject(key);
            // When the key is not a regular object of the tree, the root is accepted only if its
            // ID equals the key. Otherwise the element has no PdmObject and gets no box, though
            // children from relations are still built.
            if( _PdmObj == null )
            {
                this._PdmObj = tree.RootPdmObject;
                if ( !this._PdmObj.InternalItem.getID().Equals(key))
                    this._PdmObj = null;
            }

            this._PdmRels = tree.FindRelationsBySourceId(key);
            this._Position = position;

            this._Log.WriteLine("Position:", true);
            this._Log.WriteLine(this._Position.ToString(), true);

            MatrixUtil matrix = new MatrixUtil();

            // Added before its children are built, so allElements is in pre-order.
            allElements.Add( this);

            if (_PdmRels != null  && _PdmRels.Count > 0 )
            {
                foreach (var pdmRel in _PdmRels)
                {
                    List<string>  childInstanceNames =  new List<string>();
                    // Restarts at 0 for each relation and indexes both the matrix and its instance
                    // name; childInstanceNames must hold at least as many names as there are
                    // matrices.
                    int MatrixIndex2 = 0;

                    List<Matrix> mats =  pdmRel.GetLocalTransformations( ref childInstanceNames);
                    string childKey = pdmRel.GetTargetPdmObject().InternalItem.getID();
                    foreach (var mat in mats)
                    {
                        MatrixNumeric relMat = new MatrixNumeric(mat);
                        // Combines this element's accumulated position with the relation's local
                        // matrix, so each level's placement is carried down to the child.
                        MatrixNumeric posOut = matrix.mult_gis_matrix(this._Position, relMat);

                        string childInstanceName = childInstanceNames.ElementAt(MatrixIndex2);
                        NeighborhoodTreeElement childTreeElement =  new NeighborhoodTreeElement(ref tree, ref nonBomChildren, childKey, posOut, MatrixIndex2, childInstanceName, selectedKey, ref selectedList, ref geometryElements, ref allElements, ref this._Log);
                        AddChild(childTreeElement);
                        // The parent link is set only after the child is fully built, so no child
                        // has a parent during its own construction.
                        childTreeElement.ParentTreeElement = this;

                        MatrixIndex2++;
                    }
                }
            }

            // True for NX items flagged with 3D data, which then read a box even when they have
            // relations.
            bool flag2 = false;
            if( this._PdmObj != null && this._PdmObj.GetPdmAttrVal("authoring_tool") != null && this._PdmObj.GetPdmAttrVal("authoring_tool").Equals("NX"))
            {
                if( this._PdmObj.GetPdmAttrVal("pwbnx_has_3d") != null && (this._PdmObj.GetPdmAttrVal("pwbnx_has_3d").Equals("1"))) 
                    flag2 = true;
            }
            
            // Parts may have a bounding Box
            if ( this._PdmObj != null && ((this._PdmRels == null ||  this._PdmRels.Count  == 0 )  || flag2) ) 
            {
                // Reached by elements with a PdmObject that have no relations or carry the NX 3D
                // flag.
                this._Log.WriteLine("GetFileItemOfPart", true);

                Aras.IOM.Item fileItem = null;

                // For a part, a nonBomChildren dictionary is the only box source: a part without
                // an entry gets no file item. Without a dictionary, the part's own file item is
                // used.
                if ( (this._PdmObj.IsPart() ))
                {
                    if( nonBomChildren != null)
                    {
                        if( nonBomChildren.ContainsKey(this._Key) )
                        {
                            fileItem = nonBomChildren[this._Key].productFileItem.InternalItem;
                        }
                    }
                    else
                        fileItem = this._PdmObj.GetFileItemOfPart();
                }
                else
                {
                    // A non-part reads its box properties from its own item.
                    fileItem = this._PdmObj.InternalItem;
                }

                if(  fileItem != null)
                {
                    this._Log.WriteLine("File Item Found", true);
                    string xmin = fileItem.getProperty("x_min");
                    string ymin = fileItem.getProperty("y_min");
                    string zmin = fileItem.getProperty("z_min");

                    string xmax = fileItem.getProperty("x_max");
                    string ymax = fileItem.getProperty("y_max");
                    string zmax = fileItem.getProperty("z_max");

                    // All six properties are required; if any is missing the element stays without
                    // a box.
                    if (xmin != null && ymin != null && zmin != null &&
                        xmax != null && ymax != null && zmax != null)
                    {
                        this._has_box = true;
                        this._BoxMin = new double[3] { Convert.ToDouble(xmin.Trim(), CultureInfo.InvariantCulture), Convert.ToDouble(ymin.Trim(), CultureInfo.InvariantCulture), Convert.ToDouble(zmin.Trim(), CultureInfo.InvariantCulture) };
                        this._BoxMax = new double[3] { Convert.ToDouble(xmax.Trim(), CultureInfo.InvariantCulture), Convert.ToDouble(ymax.Trim(), CultureInfo.InvariantCulture), Convert.ToDouble(zmax.Trim(), CultureInfo.InvariantCulture) };

                        this._Log.WriteLine("Bounding Box:", true);
                        this._Log.WriteLine(xmin + " " + ymin + " " + zmin, true);
                        this._Log.WriteLine(xmax + " " + ymax + " " + zmax, true);

                        // Only boxed elements can be selected, and every boxed instance of the
                        // selected key is added.
                        if ( selectedKey.Equals(key) )
                        {
                            selectedList.Add( this);
                        }

                        geometryElements.Add( this);
                    }
                }
            }

            // A part that found no box may carry a separate CAD structure in nonBomChildren. It is
            // attached as a single child placed at this element's own position, rooted at the
            // entry's cadId and named by its partCadId.
            if ( !_has_box && nonBomChildren != null && this._PdmObj != null )
            {
                if( this._PdmObj.IsPart() )
                {
                    if( nonBomChildren.ContainsKey(this._Key) )
                    {
                        PdmTree t = nonBomChildren[this._Key].tree;
                        
                        // An empty, non-null dictionary stops further lookups: parts inside the
                        // subtree find no entry, so they get no box through the part branch and
                        // attach no further subtree.
                        IDictionary<string, PwbServerAddin.Base.NeighborhoodPartCadSubTree> tes = new Dictionary<string, PwbServerAddin.Base.NeighborhoodPartCadSubTree>();

                        NeighborhoodTreeElement childTreeElement = new NeighborhoodTreeElement(ref t, ref tes, nonBomChildren[this._Key].cadId, this._Position, 0, nonBomChildren[this._Key].partCadId, selectedKey, ref selectedList, ref geometryElements, ref allElements, ref this._Log);
                        AddChild(childTreeElement);
                        childTreeElement.ParentTreeElement = this;
                    }
                }
            }
        }

        /// <summary>
        /// Child elements count
        /// </summary>
        public int RelationsCount()
        {
            return this._PdmRels.Count();
        }

        public PdmObject PdmObj
        {
            get { return this._PdmObj; }
        }

        public bool HasBox
        { 
            get { return this._has_box; }
        }

        public double[] BoxMin
        {
            get { return this._BoxMin; }
        }

        public double[] BoxMax
        {
            get { return this._BoxMax; }
        }

        /// <summary>
        /// Part relations
        /// </summary>
        public PdmRelation this[int index ]
        { 
            get { return this._PdmRels [index]; }
        }

        /// <summary>
        /// Add a child
        /// </summary>
        public void AddChild(NeighborhoodTreeElement Child)
        {
            this._Children.Add(Child);
        }

        /// <summary>
        /// get all child tree elements
        /// </summary>
        public  List<NeighborhoodTreeElement> GetChildren()
        { 
            return this._Children;
        }

        public MatrixNumeric Position
        {
            get { return this._Position; }
        }

        public NeighborhoodTreeElement ParentTreeElement
        {
            get { return this._Parent; }
            set { this._Parent = value; }
        }

        public bool IsNeigbour
        { 
            get { return this._is_neigbor; }
        }

        /// <summary>
        /// Marks this element and then walks ParentTreeElement up to the root, marking every
        /// ancestor; calling it again re-marks the same chain.
        /// </summary>
        public void SetNeigbour()
        {
            this._Log.WriteLine("SetNeigbour", true);
            this._Log.WriteLine("Key: "+this.Key, true);
            this._Log.WriteLine("Instance name: " + this._InstanceName, true);

            this._is_neigbor = true;
            NeighborhoodTreeElement parent = this.ParentTreeElement;
            if( parent != null)
            {
                parent.SetNeigbour();
            }
        }
        /// <summary>
        /// center point
        /// </summary>
        public void SetMpkt(int i, double value)
        {
            this._Mpkt[i] = value;
        }

        public double[] Mpkt
        { 
            get { return this._Mpkt; }
            // The setter replaces the array reference rather than copying values into it.
            set { this._Mpkt = value; }
        }

        /// <summary>
        /// half x y z edge length
        /// </summary>
        public void SetKante(int i, double value)
        {
            this._Kante[i] = value;
        }

        public double[] Kante
        {
            // Returns the live array, so changes through it affect this element directly.
            get { return this._Kante; }
        }

        public void SetRichtung_x( int i, double value)
        {
            this._Richtung_x[i] = value;
        }

        public double[] Richtung_x
        { 
            get { return this._Richtung_x; }
        }

        public void SetRichtung_y(int i, double value)
        {
            this._Richtung_y[i] = value;
        }

        public double[] Richtung_y
        {
            get { return this._Richtung_y; }
        }

        public void SetRichtung_z(int i, double value)
        {
            this._Richtung_z[i] = value;
        }

        public double[] Richtung_z
        {
            get { return _Richtung_z; }
        }

        public string Instancename
        { 
            get { return this._InstanceName; }
        }


        public string Key 
        { 
            get { return this._Key; }
        }

    }
}

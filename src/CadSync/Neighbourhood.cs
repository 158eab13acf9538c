/*
 * Builds a tree of placed parts from a product structure and marks which parts lie near a selected
 * part or a given box. NeighborhoodTree starts a recursive NeighborhoodElement build from the root
 * key. Each element combines its own absolute placement with every instance matrix of its
 * relations to place its children. The build fills three shared lists: every element, the elements
 * that carry a bounding box, and the selected elements. DetectNeighbours then expresses each
 * bounded element's oriented box in the frame of each selected box and tests it for overlap with a
 * separating axis test or for full containment. Marking an element also marks all its ancestors,
 * and FindNeighbourInstance and HasNeighbourKey query the result afterwards.
 */
using System.Collections.Generic;
using System.Linq;

namespace CadSync
{
    /// <summary>
    /// One placed part or assembly instance: its absolute placement, the children built from its
    /// relations and, when a file item supplies one, an oriented box used by the neighbour test.
    /// </summary>
    class NeighborhoodElement
    {
        /// <summary>
        /// Null when the key resolves neither through the expander nor as the root object; such an
        /// element gets no bounding box and no referenced subtree.
        /// </summary>
        private Mappings.PdmObject2 partFile;
        private List<Mappings.PdmRelation> relations;
        private List<NeighborhoodElement> children = new List<NeighborhoodElement>();
        /// <summary>
        /// For tree elements this is the absolute placement: columns 0 to 2 supply the box axes and
        /// column 3 the translation, as ComputeCenters reads them.
        /// </summary>
        private Matrix position;
        private NeighborhoodElement parent = null;
        /// <summary>
        /// Box corners in the part's own coordinates, read from the file item's min and max
        /// properties or from the query box.
        /// </summary>
        private double[] boundingMin = null;
        private double[] boundingMax = null;
        private bool hasBoundingBox = false;
        /// <summary>
        /// Set by SetNeighbour and never cleared; once set, DetectNeighbours skips the element as a
        /// candidate.
        /// </summary>
        private bool isNeighbour = false;
        /// <summary>
        /// Centre, half sizes and the three axes are overwritten in place during detection, so
        /// their meaning depends on the stage: local, then world after ComputeCenters, then
        /// relative to the current selected box.
        /// </summary>
        private double[] center = new double[3];
        private double[] halfSize = new double[3];
        private double[] axisX = new double[3];
        private double[] axisY = new double[3];
        private double[] axisZ = new double[3];
        private int occurrenceIndex = -1;
        private string instanceName;
        private string key;
        protected PwbArasCommon.TempFileWriter logWriter;

        /// <summary>
        /// Serves DetectNeighbours only as scratch storage for relative centre and axis values; it
        /// is never added to any list.
        /// </summary>
        public NeighborhoodElement()
        {
        }

        /// <summary>
        /// Wraps a query box where box[0,*] is the minimum corner and box[1,*] the maximum; min
        /// (0,0,0) and max (10,4,2) give centre (5,2,1) and half size (5,2,1). It is not added to
        /// boundedElements, so ComputeCenters never recomputes it, and hasBoundingBox stays false.
        /// </summary>
        public NeighborhoodElement(double[,] box, ref PwbArasCommon.TempFileWriter writer)
        {
            logWriter = writer;
            boundingMin = new double[] { box[0, 0], box[0, 1], box[0, 2] };
            boundingMax = new double[] { box[1, 0], box[1, 1], box[1, 2] };
            position = new Matrix();
            for (int i = 0; i < 3; i++)
            {
                this.SetCenterComponent(i, ((this.BoundingMax())[i] + (this.BoundingMin())[i]) / 2d);
                this.SetHalfSizeComponent(i, ((this.BoundingMax())[i] - (this.BoundingMin())[i]) / 2d);
                this.SetAxisXComponent(i, (this.Position()[i, 0]));
                this.SetAxisYComponent(i, (this.Position()[i, 1]));
                this.SetAxisZComponent(i, (this.Position()[i, 2]));
            }
        }

        /// <summary>
        /// Builds this element and, by recursion, its whole subtree. Each element goes into
        /// allElements, and an element that reads a box also goes into boundedElements and possibly
        /// selectedElements. elementPosition must already be absolute, and children receive it
        /// combined with their instance matrix.
        /// </summary>
        public NeighborhoodElement(ref global::PdmActions.PdmTreeExpander expander, ref IDictionary<string, AttributeEntry> references, string elementKey, Matrix elementPosition, int index, string name, string selectedKey, ref List<NeighborhoodElement> selectedElements, ref List<NeighborhoodElement> boundedElements, ref List<NeighborhoodElement> allElements, ref PwbArasCommon.TempFileWriter writer)
        {
            logWriter = writer;
            logWriter.WriteLine("NeighborhoodTreeElement Key: " + elementKey + "  InstanceName: " + name, true);
            key = elementKey;
            parent = null;
            hasBoundingBox = false;
            occurrenceIndex = index;
            instanceName = name;
            // When the expander has no object for the key, the root object is used instead, and it
            // is kept only if its current item ID equals the key.
            partFile = (expander).GetObject(elementKey);
            if (partFile == null)
            {
                partFile = (expander).GetRootObject();
                if (!(((global::PdmActions.PdmNodeBase)partFile).CurrentItem()).getID().Equals(elementKey))
                {
                    partFile = null;
                }
            }
            relations = (expander).GetRelationsOfSource(elementKey);
            position = elementPosition;
            logWriter.WriteLine("Position:", true);
            logWriter.WriteLine((position).ToString(), true);
            TransformOps transformOps = new TransformOps();
            // The element is added before the recursion, so allElements lists elements in
            // depth-first pre-order.
            allElements.Add(this);
            if (relations != null)
            {
                if (relations.Count != 0)
                {
                    foreach (Mappings.PdmRelation relation in relations)
                    {
                        List<string> instanceNames = new List<string>();
                        int occurrence = 0;
                        // Yields one matrix per instance of the child and fills instanceNames in
                        // the same order, so the counter pairs each matrix with its name and
                        // numbers occurrences from 0 within this relation.
                        List<Matrix2> matrices = relation.BuildExpandMatrices(ref instanceNames);
                        string childKey = (((global::PdmActions.PdmNodeBase)relation.Lock()).CurrentItem()).getID();
                        foreach (Matrix2 expandMatrix in matrices)
                        {
                            Matrix relativePosition = new Matrix(expandMatrix);
                            // Parent first: the child's local placement is carried into world
                            // space by this element's absolute placement.
                            Matrix absolutePosition = transformOps.Combine(position, relativePosition);
                            string childInstanceName = (instanceNames.ElementAt(occurrence));
                            NeighborhoodElement child = new NeighborhoodElement(ref expander, ref references, childKey, absolutePosition, occurrence, childInstanceName, selectedKey, ref selectedElements, ref boundedElements, ref allElements, ref logWriter);
                            this.AddChild(child);
                            child.SetParent(this);
                            occurrence++;
                        }
                    }
                }
            }
            bool useOwnBoundingBox = false;
            // A part with relations normally gets no box of its own; this flag lets it read one
            // when its "authoring_tool" property equals the fixed tool value and "pwbnx_has_3d" is
            // "1".
            if (partFile != null && ((global::PdmActions.PdmNodeBase)partFile).GetItemProperty("authoring_tool") != null && ((global::PdmActions.PdmNodeBase)partFile).GetItemProperty("authoring_tool").Equals("NX") && ((global::PdmActions.PdmNodeBase)partFile).GetItemProperty("pwbnx_has_3d") != null && ((global::PdmActions.PdmNodeBase)partFile).GetItemProperty("pwbnx_has_3d").Equals("1"))
            {
                useOwnBoundingBox = true;
            }
            // Only elements with a part object try to read a box, and of those only leaves and
            // parts flagged above; other assemblies rely on their children.
            if (partFile != null && (((relations == null) || (relations.Count == 0)) || useOwnBoundingBox))
            {
                logWriter.WriteLine("GetFileItemOfPart", true);
                Aras.IOM.Item fileItem = null;
                // For a superseding part, the file item comes from the references entry for this
                // key whenever a dictionary is given, even an empty one, and from
                // GetFileItemOfPart only when references is null. Any other part carries the box
                // on its own current item.
                if (partFile.Supersedes())
                {
                    if (references != null)
                    {
                        if (references.ContainsKey(key))
                        {
                            fileItem = (((global::PdmActions.PdmNodeBase)references[key].Attribute)).CurrentItem();
                        }
                    }
                    else
                    {
                        fileItem = partFile.GetFileItemOfPart();
                    }
                }
                else
                {
                    fileItem = ((global::PdmActions.PdmNodeBase)partFile).CurrentItem();
                }
                if (fileItem != null)
                {
                    logWriter.WriteLine("File Item Found", true);
                    string xMin = fileItem.getProperty("x_min");
                    string yMin = fileItem.getProperty("y_min");
                    string zMin = fileItem.getProperty("z_min");
                    string xMax = fileItem.getProperty("x_max");
                    string yMax = fileItem.getProperty("y_max");
                    string zMax = fileItem.getProperty("z_max");
                    // All six properties must be present, or the element stays without a box.
                    // Parsing uses the invariant culture, so "1.5" reads the same under any
                    // machine locale, and a malformed value throws FormatException.
                    if (xMin != null && yMin != null && zMin != null && xMax != null && yMax != null && zMax != null)
                    {
                        hasBoundingBox = true;
                        boundingMin = new double[] { System.Convert.ToDouble(xMin.Trim(), System.Globalization.CultureInfo.InvariantCulture), (System.Convert.ToDouble(yMin.Trim(), System.Globalization.CultureInfo.InvariantCulture)), (System.Convert.ToDouble(zMin.Trim(), System.Globalization.CultureInfo.InvariantCulture)) };
                        boundingMax = new double[] { (System.Convert.ToDouble(xMax.Trim(), System.Globalization.CultureInfo.InvariantCulture)), (System.Convert.ToDouble(yMax.Trim(), System.Globalization.CultureInfo.InvariantCulture)), (System.Convert.ToDouble(zMax.Trim(), System.Globalization.CultureInfo.InvariantCulture)) };
                        logWriter.WriteLine("Bounding Box:", true);
                        logWriter.WriteLine(xMin + " " + yMin + " " + zMin, true);
                        logWriter.WriteLine(xMax + " " + yMax + " " + zMax, true);
                        // Only elements that actually read a box can become selected, so a
                        // selected key whose part lacks box properties yields no selected element.
                        if (selectedKey.Equals(elementKey))
                        {
                            selectedElements.Add(this);
                        }
                        boundedElements.Add(this);
                    }
                }
            }
            // A superseding part that has no box of its own but has a references entry gets one
            // extra child, built from the referenced structure at the same placement. That child
            // receives an empty dictionary, so inside its subtree no file item comes from
            // references and no further reference is followed.
            if (!hasBoundingBox && references != null && partFile != null)
            {
                if (partFile.Supersedes())
                {
                    if (references.ContainsKey(key))
                    {
                        global::PdmActions.PdmTreeExpander referencedExpander = references[key].Mapping;
                        IDictionary<string, AttributeEntry> emptyReferences = new Dictionary<string, AttributeEntry>();
                        NeighborhoodElement referencedElement = new NeighborhoodElement(ref referencedExpander, ref emptyReferences, references[key].Label, position, 0, references[key].Identifier, selectedKey, ref selectedElements, ref boundedElements, ref allElements, ref logWriter);
                        this.AddChild(referencedElement);
                        referencedElement.SetParent(this);
                    }
                }
            }
        }

        /// <summary>
        /// Counts relations, not instances; one relation can expand into several children.
        /// </summary>
        public int CountOccurrences()
        {
            return relations.Count();
        }
        public Mappings.PdmObject2 PartFile()
        {
            return partFile;
        }
        public bool HasBoundingBox()
        {
            return hasBoundingBox;
        }
        public double[] BoundingMin()
        {
            return boundingMin;
        }
        public double[] BoundingMax()
        {
            return boundingMax;
        }
        public Mappings.PdmRelation GetOccurrence(int index)
        {
            return relations[index];
        }
        public void AddChild(NeighborhoodElement child)
        {
            children.Add(child);
        }
        public List<NeighborhoodElement> Children()
        {
            return children;
        }
        public Matrix Position()
        {
            return position;
        }
        public NeighborhoodElement Parent()
        {
            return parent;
        }
        public void SetParent(NeighborhoodElement element)
        {
            parent = element;
        }
        public bool IsNeighbour()
        {
            return isNeighbour;
        }
        /// <summary>
        /// Marks this element and every ancestor up to the root, so an assembly counts as a
        /// neighbour when any part below it does.
        /// </summary>
        public void SetNeighbour()
        {
            logWriter.WriteLine("SetNeigbour", true);
            logWriter.WriteLine("Key: " + key, true);
            logWriter.WriteLine("Instance name: " + instanceName, true);
            isNeighbour = true;
            NeighborhoodElement parentElement = this.Parent();
            if (parentElement != null)
            {
                parentElement.SetNeighbour();
            }
        }
        public void SetCenterComponent(int index, double value)
        {
            center[index] = value;
        }
        public double[] Center()
        {
            return center;
        }
        /// <summary>
        /// Replaces the array instead of copying into it; ComputeCenters uses this to install the
        /// world-space centre.
        /// </summary>
        public void SetCenter(double[] value)
        {
            center = value;
        }
        public void SetHalfSizeComponent(int index, double value)
        {
            halfSize[index] = value;
        }
        public double[] HalfSize()
        {
            return halfSize;
        }
        public void SetAxisXComponent(int index, double value)
        {
            axisX[index] = value;
        }
        public double[] AxisX()
        {
            return axisX;
        }
        public void SetAxisYComponent(int index, double value)
        {
            axisY[index] = value;
        }
        public double[] AxisY()
        {
            return axisY;
        }
        public void SetAxisZComponent(int index, double value)
        {
            axisZ[index] = value;
        }
        public double[] AxisZ()
        {
            return axisZ;
        }
        public string InstanceName()
        {
            return instanceName;
        }
        public string Key()
        {
            return key;
        }
    }
    /// <summary>
    /// Owns the shared element lists and runs neighbour detection once, at the end of construction.
    /// </summary>
    class NeighborhoodTree
    {
        private NeighborhoodElement rootElement;
        private List<NeighborhoodElement> selectedElements = new List<NeighborhoodElement>();
        private List<NeighborhoodElement> boundedElements = new List<NeighborhoodElement>();
        private double[,] selectionBox = null;
        private List<NeighborhoodElement> allElements = new List<NeighborhoodElement>();
        private string selectedKey;
        protected PwbArasCommon.TempFileWriter logWriter;

        /// <summary>
        /// With box null, the selected elements are the bounded elements whose key equals
        /// selectedObjectKey. With a box, the box element is selected and the selected key is set
        /// to empty. tolerance widens each selected box on every axis, and containmentOnly switches
        /// the test from overlap to containment.
        /// </summary>
        public NeighborhoodTree(ref global::PdmActions.PdmTreeExpander expander, ref IDictionary<string, AttributeEntry> references, string rootKey, string selectedObjectKey, double tolerance, bool containmentOnly, ref PwbArasCommon.TempFileWriter writer, double[,] box = null)
        {
            logWriter = writer;
            logWriter.WriteLine("NeighborhoodTree", true);
            selectionBox = box;
            // The root placement is a default Matrix, and every descendant placement is composed
            // from it.
            Matrix rootPosition = new Matrix();
            if (selectionBox == null)
            {
                selectedKey = selectedObjectKey;
            }
            else
            {
                selectedKey = "";
                NeighborhoodElement selectionElement = new NeighborhoodElement(selectionBox, ref logWriter);
                selectedElements.Add(selectionElement);
            }
            // The build must finish before detection, because it fills the three lists that
            // DetectNeighbours reads.
            rootElement = new NeighborhoodElement(ref expander, ref references, rootKey, rootPosition, 0, "", selectedKey, ref selectedElements, ref boundedElements, ref allElements, ref logWriter);
            this.DetectNeighbours(tolerance, containmentOnly);
        }
        /// <summary>
        /// Resets each bounded element from its box and placement. Centre and half size come from
        /// the local corners and the axes from the rotation columns; the centre is then moved to
        /// world space as rotation times local centre plus translation. Example: local box (0,0,0)
        /// to (2,2,2) with an unrotated placement and translation (10,0,0) gives world centre
        /// (11,1,1) and half size (1,1,1).
        /// </summary>
        private void ComputeCenters()
        {
            foreach (NeighborhoodElement element in boundedElements)
            {
                for (int i = 0; i < 3; i++)
                {
                    element.SetCenterComponent(i, (((element.BoundingMax())[i]) + ((element.BoundingMin())[i])) / 2d);
                    element.SetHalfSizeComponent(i, (((element.BoundingMax())[i]) - ((element.BoundingMin())[i])) / 2d);
                    element.SetAxisXComponent(i, ((element.Position())[i, 0]));
                    element.SetAxisYComponent(i, ((element.Position())[i, 1]));
                    element.SetAxisZComponent(i, ((element.Position())[i, 2]));
                }
                double[] worldCenter = new double[3];
                worldCenter[0] = ((((((element.Position())[0, 0]) * element.Center()[0]) + ((element.Position())[0, 1] * element.Center()[1])) + ((element.Position())[0, 2] * element.Center()[2])) + (element.Position())[0, 3]);
                worldCenter[1] = ((((((element.Position())[1, 0]) * element.Center()[0]) + ((element.Position())[1, 1] * element.Center()[1])) + ((element.Position())[1, 2] * element.Center()[2])) + (element.Position())[1, 3]);
                worldCenter[2] = ((((((element.Position())[2, 0]) * element.Center()[0]) + ((element.Position())[2, 1] * element.Center()[1])) + ((element.Position())[2, 2] * element.Center()[2])) + (element.Position())[2, 3]);
                element.SetCenter(worldCenter);
            }
        }
        private void DetectNeighbours(double tolerance, bool containmentOnly)
        {
            // Runs once per selected element; a candidate already marked during an earlier pass is
            // not tested again.
            foreach (NeighborhoodElement selected in selectedElements)
            {
                // Called on every pass, because the loop below overwrites candidate centres and
                // axes with values relative to the previous selected box; recomputing restores the
                // world values first.
                this.ComputeCenters();
                for (int i = 0; i < 3; i++)
                {
                    // Widens the selected box by tolerance on each side of every axis: a half size
                    // of 5 with tolerance 0.5 becomes 5.5.
                    selected.SetHalfSizeComponent(i, ((selected.HalfSize())[i]) + tolerance);
                }
                logWriter.WriteLine("Set selected as Neighbour", true);
                // Marking first also marks the selected element's ancestors, so they and the
                // element itself are skipped as candidates below.
                selected.SetNeighbour();
                logWriter.WriteLine("Check Neigborhood for current selected", true);
                foreach (NeighborhoodElement candidate in boundedElements)
                {
                    if (!candidate.IsNeighbour())
                    {
                        NeighborhoodElement relative = new NeighborhoodElement();
                        double[] selectedProjection = new double[3];
                        int j = 0;
                        // Both centres are projected onto the selected box's world axes. Their
                        // difference, written into the candidate, is the candidate centre in the
                        // selected box's frame, the offset both tests take as given.
                        int k = 0;
                        ((relative.Center())[0]) = ((((((selected.AxisX())[0]) * ((candidate.Center())[0])) + (((selected.AxisX())[1]) * candidate.Center()[1])) + ((selected.AxisX())[2] * candidate.Center()[2])));
                        ((relative.Center())[1]) = ((((((selected.AxisY())[0]) * ((candidate.Center())[0])) + (((selected.AxisY())[1]) * candidate.Center()[1])) + ((selected.AxisY())[2] * candidate.Center()[2])));
                        ((relative.Center())[2]) = ((((((selected.AxisZ())[0]) * ((candidate.Center())[0])) + (((selected.AxisZ())[1]) * candidate.Center()[1])) + ((selected.AxisZ())[2] * candidate.Center()[2])));
                        selectedProjection[0] = ((((((selected.AxisX())[0]) * ((selected.Center())[0])) + (((selected.AxisX())[1]) * selected.Center()[1])) + ((selected.AxisX())[2] * selected.Center()[2])));
                        selectedProjection[1] = ((((((selected.AxisY())[0]) * ((selected.Center())[0])) + (((selected.AxisY())[1]) * selected.Center()[1])) + ((selected.AxisY())[2] * selected.Center()[2])));
                        selectedProjection[2] = ((((((selected.AxisZ())[0]) * ((selected.Center())[0])) + (((selected.AxisZ())[1]) * selected.Center()[1])) + ((selected.AxisZ())[2] * selected.Center()[2])));
                        for (j = 0; j <= 2; j++)
                        {
                            candidate.SetCenterComponent(j, (((relative.Center())[j]) - (selectedProjection[j])));
                        }
                        ((relative.AxisX())[0]) = ((((((selected.AxisX())[0]) * ((candidate.AxisX())[0])) + (((selected.AxisX())[1]) * candidate.AxisX()[1])) + ((selected.AxisX())[2] * candidate.AxisX()[2])));
                        ((relative.AxisY())[0]) = ((((((selected.AxisX())[0]) * ((candidate.AxisY())[0])) + (((selected.AxisX())[1]) * candidate.AxisY()[1])) + ((selected.AxisX())[2] * candidate.AxisY()[2])));
                        ((relative.AxisZ())[0]) = ((((((selected.AxisX())[0]) * ((candidate.AxisZ())[0])) + (((selected.AxisX())[1]) * candidate.AxisZ()[1])) + ((selected.AxisX())[2] * candidate.AxisZ()[2])));
                        ((relative.AxisX())[1]) = ((((((selected.AxisY())[0]) * ((candidate.AxisX())[0])) + (((selected.AxisY())[1]) * candidate.AxisX()[1])) + ((selected.AxisY())[2] * candidate.AxisX()[2])));
                        ((relative.AxisY())[1]) = ((((((selected.AxisY())[0]) * ((candidate.AxisY())[0])) + (((selected.AxisY())[1]) * candidate.AxisY()[1])) + ((selected.AxisY())[2] * candidate.AxisY()[2])));
                        ((relative.AxisZ())[1]) = ((((((selected.AxisY())[0]) * ((candidate.AxisZ())[0])) + (((selected.AxisY())[1]) * candidate.AxisZ()[1])) + ((selected.AxisY())[2] * candidate.AxisZ()[2])));
                        ((relative.AxisX())[2]) = ((((((selected.AxisZ())[0]) * ((candidate.AxisX())[0])) + (((selected.AxisZ())[1]) * candidate.AxisX()[1])) + ((selected.AxisZ())[2] * candidate.AxisX()[2])));
                        ((relative.AxisY())[2]) = ((((((selected.AxisZ())[0]) * ((candidate.AxisY())[0])) + (((selected.AxisZ())[1]) * candidate.AxisY()[1])) + ((selected.AxisZ())[2] * candidate.AxisY()[2])));
                        ((relative.AxisZ())[2]) = ((((((selected.AxisZ())[0]) * ((candidate.AxisZ())[0])) + (((selected.AxisZ())[1]) * candidate.AxisZ()[1])) + ((selected.AxisZ())[2] * candidate.AxisZ()[2])));
                        // The nine dot products above give each candidate axis in the selected
                        // frame: component k of each new axis is its dot product with selected
                        // axis k. So in the tests, rotation[i, j] pairs candidate axis i with
                        // selected axis j.
                        k = 0;
                        for (; k < 3; k++)
                        {
                            candidate.SetAxisXComponent(k, ((relative.AxisX())[k]));
                            candidate.SetAxisYComponent(k, ((relative.AxisY())[k]));
                            candidate.SetAxisZComponent(k, ((relative.AxisZ())[k]));
                        }
                        // Containment requires the candidate box to lie wholly inside the widened
                        // selected box, while overlap accepts any intersection.
                        if (containmentOnly)
                        {
                            if (this.IsContained(candidate, selected))
                            {
                                candidate.SetNeighbour();
                            }
                        }
                        else
                        {
                            if (this.Overlaps(candidate, selected))
                            {
                                candidate.SetNeighbour();
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Separating axis test for two oriented boxes, with the candidate's centre and axes
        /// already in the selected box's frame. It checks fifteen axes in turn: the three selected
        /// axes, the three candidate axes, then the nine cross products. It returns false as soon
        /// as one axis separates the projections and true when none does.
        /// </summary>
        private bool Overlaps(NeighborhoodElement candidate, NeighborhoodElement selected)
        {
            Matrix rotation = new Matrix();
            Matrix absRotation = new Matrix();
            rotation[0, 0] = ((candidate.AxisX())[0]);
            rotation[0, 1] = ((candidate.AxisX())[1]);
            rotation[0, 2] = ((candidate.AxisX())[2]);
            rotation[1, 0] = ((candidate.AxisY())[0]);
            rotation[1, 1] = ((candidate.AxisY())[1]);
            rotation[1, 2] = ((candidate.AxisY())[2]);
            rotation[2, 0] = ((candidate.AxisZ())[0]);
            rotation[2, 1] = ((candidate.AxisZ())[1]);
            rotation[2, 2] = ((candidate.AxisZ())[2]);
            // Adding 1E-10 to each absolute entry keeps the cross-product tests from reporting a
            // separation through rounding when an edge pair is nearly parallel and its cross
            // product nearly zero.
            absRotation[0, 0] = ((this.Abs((rotation[0, 0])) + 1E-10));
            absRotation[0, 1] = ((this.Abs((rotation[0, 1])) + 1E-10));
            absRotation[0, 2] = ((this.Abs((rotation[0, 2])) + 1E-10));
            absRotation[1, 0] = ((this.Abs((rotation[1, 0])) + 1E-10));
            absRotation[1, 1] = ((this.Abs((rotation[1, 1])) + 1E-10));
            absRotation[1, 2] = ((this.Abs((rotation[1, 2])) + 1E-10));
            absRotation[2, 0] = ((this.Abs((rotation[2, 0])) + 1E-10));
            absRotation[2, 1] = ((this.Abs((rotation[2, 1])) + 1E-10));
            absRotation[2, 2] = ((this.Abs((rotation[2, 2])) + 1E-10));
            int axis = 0;

            axis = 0;
            for (; axis < 3; axis++)
            {
                // On selected axis a, the gap is the candidate centre's coordinate. The allowed
                // reach is the selected half size plus the candidate half sizes, each weighted by
                // how far that candidate axis leans onto a. Unrotated example: centre 7, selected
                // half 5 and candidate half 1 give 7 > 6, so the boxes are separated.
                if (((this.Abs((candidate.Center())[axis]))) > (((selected.HalfSize())[axis]) + (((candidate.HalfSize())[0]) * (absRotation[0, axis])) + (((candidate.HalfSize())[1]) * (absRotation[1, axis])) + (((candidate.HalfSize())[2]) * (absRotation[2, axis]))))
                {
                    return false;
                }
            }
            axis = 0;
            for (; axis < 3; axis++)
            {
                // On candidate axis a, the centre offset is projected through row a of the
                // rotation and compared with the candidate half size plus the selected box's
                // projected radius.
                if ((((this.Abs((((candidate.Center())[0]) * (rotation[axis, 0])) + (((candidate.Center())[1]) * (rotation[axis, 1])) + (((candidate.Center())[2]) * (rotation[axis, 2]))))))
                > (((candidate.HalfSize())[axis]) + (((selected.HalfSize())[0]) * (absRotation[axis, 0])) + (((selected.HalfSize())[1]) * (absRotation[axis, 1])) + (((selected.HalfSize())[2]) * (absRotation[axis, 2]))))
                {
                    return false;
                }
            }
            for (int row = 0; row < 3; row++)
            {
                for (int column = 0; column < 3; column++)
                {
                    // Tests the axis formed by selected axis column crossed with candidate axis
                    // row; the (+1) and (+2) mod 3 indices pick the two remaining components that
                    // appear in the cross product and in each box's radius.
                    if ((((this.Abs(((((candidate.Center())[(column + 2) % 3]) * (rotation[row, (column + 1) % 3])) - (((candidate.Center())[(column + 1) % 3]) * (rotation[row, (column + 2) % 3]))))))
                  > ((((selected.HalfSize())[(column + 1) % 3]) * (absRotation[row, (column + 2) % 3])) + (((selected.HalfSize())[(column + 2) % 3]) * (absRotation[row, (column + 1) % 3])) + (((candidate.HalfSize())[(row + 1) % 3]) * (absRotation[((row + 2) % 3), column])) + (((candidate.HalfSize())[(row + 2) % 3]) * (absRotation[((row + 1) % 3), column])))))
                    {
                        return false;
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Tests only the three selected axes: the candidate is inside when, on each of them, its
        /// centre offset plus its projected radius stays within the widened selected half size.
        /// Unrotated example: selected half 5 with candidate centre 2 and half 1 gives 3 ≤ 5, so it
        /// is inside; centre 4.5 gives 5.5 &gt; 5, so it is outside.
        /// </summary>
        private bool IsContained(NeighborhoodElement candidate, NeighborhoodElement selected)
        {
            Matrix rotation = new Matrix();
            Matrix absRotation = new Matrix();
            rotation[0, 0] = ((candidate.AxisX())[0]);
            rotation[0, 1] = ((candidate.AxisX())[1]);
            rotation[0, 2] = ((candidate.AxisX())[2]);
            rotation[1, 0] = ((candidate.AxisY())[0]);
            rotation[1, 1] = ((candidate.AxisY())[1]);
            rotation[1, 2] = ((candidate.AxisY())[2]);
            rotation[2, 0] = ((candidate.AxisZ())[0]);
            rotation[2, 1] = ((candidate.AxisZ())[1]);
            rotation[2, 2] = ((candidate.AxisZ())[2]);
            absRotation[0, 0] = ((this.Abs((rotation[0, 0])) + 1E-10));
            absRotation[0, 1] = ((this.Abs((rotation[0, 1])) + 1E-10));
            absRotation[0, 2] = ((this.Abs((rotation[0, 2])) + 1E-10));
            absRotation[1, 0] = ((this.Abs((rotation[1, 0])) + 1E-10));
            absRotation[1, 1] = ((this.Abs((rotation[1, 1])) + 1E-10));
            absRotation[1, 2] = ((this.Abs((rotation[1, 2])) + 1E-10));
            absRotation[2, 0] = ((this.Abs((rotation[2, 0])) + 1E-10));
            absRotation[2, 1] = ((this.Abs((rotation[2, 1])) + 1E-10));
            absRotation[2, 2] = ((this.Abs((rotation[2, 2])) + 1E-10));
            int axis = 0;

            axis = 0;
            for (; axis < 3; axis++)
            {
                if (((selected.HalfSize())[axis]) < (((this.Abs((candidate.Center())[axis]))) + (((candidate.HalfSize())[0]) * (absRotation[0, axis])) + (((candidate.HalfSize())[1]) * (absRotation[1, axis])) + (((candidate.HalfSize())[2]) * (absRotation[2, axis]))))
                {
                    return false;
                }
            }
            return true;
        }
        private double Abs(double value)
        {
            if (value < 0)
            {
                return -1 * value;
            }
            return value;
        }
        /// <summary>
        /// Looks up elements by key and instance name across the whole tree. If any match is a
        /// neighbour, it clears both outputs and returns true. Otherwise it returns false, with
        /// element set to the last match and parentElement to that match's parent when there is
        /// one. With no match, or with a match at the root, the affected output keeps its incoming
        /// value.
        /// </summary>
        public bool FindNeighbourInstance(string elementKey, string name, ref NeighborhoodElement parentElement, ref NeighborhoodElement element)
        {
            logWriter.WriteLine("IsNeigbourInstance", true);
            logWriter.WriteLine("key: " + elementKey + " Instancename: " + name, true);
            foreach (NeighborhoodElement candidate in allElements)
            {
                if (elementKey.Equals(candidate.Key()) && name.Equals(candidate.InstanceName()))
                {
                    if (!candidate.IsNeighbour())
                    {
                        element = candidate;
                        NeighborhoodElement candidateParent = candidate.Parent();
                        if (candidateParent != null)
                        {
                            parentElement = candidateParent;
                        }
                    }
                    else
                    {
                        parentElement = null;
                        element = null;
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// True when any neighbour element has this key, whatever its instance name.
        /// </summary>
        public bool HasNeighbourKey(string elementKey)
        {
            logWriter.WriteLine("IsNeigbourReference", true);
            logWriter.WriteLine("key: " + elementKey, true);
            foreach (NeighborhoodElement candidate in allElements)
            {
                if (candidate.IsNeighbour() && elementKey.Equals(candidate.Key()))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Reports whether any element was selected, the query box or a bounded element with the
        /// selected key, not whether any neighbour was found.
        /// </summary>
        public bool HasSelectedNeighbours()
        {
            return selectedElements.Count > 0;
        }
    }
}

/*
 * Stores a shape as parallel arrays of point lists and tree links. Each Hierarchy entry holds
 * Next, Previous, Child and Father indexes into the same arrays, with -1 meaning none. AddContour
 * appends a contour as the last child of a father, and RemoveContour deletes a contour with its
 * subtree and renumbers every link. Nesting depth sorts contours: depth 0 is external, even depths
 * are outer and odd depths are inner, and three properties read _contours through those index
 * arrays. The three concrete classes build their trees with AddContour in their constructors and
 * set the index arrays and bounding box there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using AI.Common.Interface;

namespace AI.Common.Implements
{
    [DataContract]
    [KnownType(typeof(ContourBase))]
    public abstract class ContourBase : IContour
    {
        /// <summary>
        /// Parallel to _hierarchies: entry i of each describes the same contour, and AddContour and
        /// RemoveContour throw ArgumentException when their lengths differ.
        /// </summary>
        protected ContourPoints[] _contours;
        protected Hierarchy[] _hierarchies;
        protected Rect _boundingBox;

        public abstract IContour Clone();

        /// <summary>
        /// Setting this replaces the array without touching _hierarchies and without recomputing
        /// BoundingBox or the index arrays.
        /// </summary>
        public ContourPoints[] Contours
        {
            get { return _contours; }
            set { _contours = value; }
        }

        public Hierarchy[] Hierarchies
        {
            get { return _hierarchies; }
            set { _hierarchies = value; }
        }

        public Rect BoundingBox
        {
            get { return _boundingBox; }
        }

        /// <summary>
        /// Builds a new array on each call by looking up every index in _externalContourIndexes; an
        /// index outside _contours throws IndexOutOfRangeException.
        /// </summary>
        public ContourPoints[] ExternalContours
        {
            get
            {
                int length = _externalContourIndexes.Length;
                ContourPoints[] externalContours = new ContourPoints[length];
                for (int i = 0; i < length; i++)
                {
                    externalContours[i] = _contours[_externalContourIndexes[i]];
                }

                return externalContours;
            }
        }

        /// <summary>
        /// Same lookup through _outerContourIndexes, which, as the constructors and
        /// UpdateExternalOuterAndInnerContourIndexes fill it, also holds the depth-0 contours.
        /// </summary>
        public ContourPoints[] OuterContours
        {
            get
            {
                int length = _outerContourIndexes.Length;
                ContourPoints[] outerContours = new ContourPoints[length];
                for (int i = 0; i < length; i++)
                {
                    outerContours[i] = _contours[_outerContourIndexes[i]];
                }

                return outerContours;
            }
        }

        public ContourPoints[] InnerContours
        {
            get
            {
                int length = _innerContourIndexes.Length;
                ContourPoints[] innerContours = new ContourPoints[length];
                for (int i = 0; i < length; i++)
                {
                    innerContours[i] = _contours[_innerContourIndexes[i]];
                }

                return innerContours;
            }
        }


        /// <summary>
        /// Removes the contour at index together with all its descendants. Null arrays make this a
        /// no-op, while a length mismatch or an index outside [0, length) throws ArgumentException.
        /// </summary>
        protected void RemoveContour(int index)
        {
            if (_contours == null || _hierarchies == null)
            {
                return;
            }

            if (_contours.Length != _hierarchies.Length)
            {
                throw new ArgumentException("the '_contours' and '_hierarchies' should have the same length.");
            }

            int length = _hierarchies.Length;
            if (index < 0 || index >= length)
            {
                throw new ArgumentException($"unexpected contour (index = {index}) to remove for Contours with the length of {length}.");
            }

            // remove its children first
            while (_hierarchies[index].Child != -1)
            {
                // Each recursive call removes the current first child, which moves the parent's
                // Child on to the next sibling until it becomes -1.
                RemoveContour(_hierarchies[index].Child);
            }

            // Unlinking depends on position among siblings: a middle entry joins its neighbours, a
            // first entry hands the father's Child to its next sibling, a last entry clears its
            // previous sibling's Next, and an only child clears the father's Child.
            int nextIndex = _hierarchies[index].Next;
            int prevIndex = _hierarchies[index].Previous;
            int fatherIndex = _hierarchies[index].Father;
            if (nextIndex != -1 && prevIndex != -1)
            {
                _hierarchies[prevIndex].Next = nextIndex;
                _hierarchies[nextIndex].Previous = prevIndex;
            }

            // Example: father 0 has children 1 and 2; removing 1 sets entry 0's Child to 2 and
            // entry 2's Previous to -1, and the renumbering below turns that Child into 1.
            if (nextIndex != -1 && prevIndex == -1)
            {
                if (fatherIndex != -1)
                {
                    _hierarchies[fatherIndex].Child = nextIndex;
                }

                _hierarchies[nextIndex].Previous = -1;
            }

            if (nextIndex == -1 && prevIndex != -1)
            {
                _hierarchies[prevIndex].Next = -1;
            }

            if (nextIndex == -1 && prevIndex == -1 && fatherIndex != -1)
            {
                _hierarchies[fatherIndex].Child = -1;
            }

            List<ContourPoints> contours = _contours.ToList();
            List<Hierarchy> hierarchies = _hierarchies.ToList();
            contours.RemoveAt(index);
            hierarchies.RemoveAt(index);

            _contours = contours.ToArray();
            _hierarchies = hierarchies.ToArray();
            // Removing the entry shifts every later contour down one place, so every link greater
            // than the removed index is decremented; -1 links are never greater, so they stay -1.
            for (int i = 0; i < _hierarchies.Length; i++)
            {
                if (_hierarchies[i].Next > index)
                {
                    _hierarchies[i].Next--;
                }

                if (_hierarchies[i].Previous > index)
                {
                    _hierarchies[i].Previous--;
                }

                if (_hierarchies[i].Child > index)
                {
                    _hierarchies[i].Child--;
                }

                if (_hierarchies[i].Father > index)
                {
                    _hierarchies[i].Father--;
                }
            }
        }

        /// <summary>
        /// Appends contour at the end and links it under fatherIndex, where -1 makes it a root.
        /// Null arrays start empty, lengths must match, and fatherIndex must be -1 or in [0,
        /// length); otherwise ArgumentException is thrown.
        /// </summary>
        protected void AddContour(ContourPoints contour, int fatherIndex)
        {
            if (_contours == null)
            {
                _contours = Array.Empty<ContourPoints>();
            }

            if (_hierarchies == null)
            {
                _hierarchies = Array.Empty<Hierarchy>();
            }

            if (_contours.Length != _hierarchies.Length)
            {
                throw new ArgumentException("the '_contours' and '_hierarchies' should have the same length.");
            }

            int length = _hierarchies.Length;
            if ((fatherIndex != -1 && fatherIndex < 0) || fatherIndex >= length)
            {
                throw new ArgumentException($"unexpected father contour (index = {fatherIndex}) for Contours with the length of { length}.");
            }

            Hierarchy hierarchy = new Hierarchy(-1, -1, -1, fatherIndex);
            // Siblings are found by scanning for entries with the same Father, so root contours
            // are chained as siblings of each other too.
            List<int> childIndexes = new List<int>();
            for (int i = 0; i < length; i++)
            {
                if (_hierarchies[i].Father == fatherIndex)
                {
                    childIndexes.Add(i);
                }
            }

            for (int i = 0; i < childIndexes.Count; i++)
            {
                int index = childIndexes[i];
                // Only the last sibling has Next == -1; it is pointed at the new index and becomes
                // the new entry's Previous. Example: with outer 0 and hole 1 under it, adding a
                // second hole sets entry 1's Next to 2 and the new Previous to 1.
                if (_hierarchies[index].Next == -1)
                {
                    _hierarchies[index].Next = length;
                    hierarchy.Previous = index;
                }
            }

            // A father without children gets the new entry as its first Child; otherwise its Child
            // stays on the existing first child.
            if (fatherIndex != -1 && childIndexes.Count == 0)
            {
                _hierarchies[fatherIndex].Child = length;
            }

            // The new contour's index equals the old length, which is why length serves as the
            // link target above before the arrays grow.
            Array.Resize(ref _contours, length + 1);
            Array.Resize(ref _hierarchies, length + 1);
            _contours[length] = contour;
            _hierarchies[length] = hierarchy;
        }

        /// <summary>
        /// get contour index and hierarchy number.
        /// </summary>
        /// <returns>Key: index, Value: hierarchy number</returns>
        private Dictionary<int, int> GetHierarchyNumbers()
        {
            // Depth is the number of Father links from a contour up to a root. An empty dictionary
            // comes back on null arrays or a length mismatch.
            Dictionary<int, int> hierarchyNumbers = new Dictionary<int, int>();
            if (_contours == null || _hierarchies == null)
            {
                return hierarchyNumbers;
            }

            if (_contours.Length != _hierarchies.Length)
            {
                return hierarchyNumbers;
            }

            int length = Hierarchies.Length;
            for (int i = 0; i < length; i++)
            {
                int hierarchyNumber = 0;
                int father = _hierarchies[i].Father;
                // The walk up stops early at an ancestor already in the dictionary and adds its
                // stored depth; this only happens for ancestors with a lower index, since entries
                // are added in index order. Example: with 1 under 0 and 2 under 1, contour 2
                // counts 1 for the step to 1, then adds 1's stored depth of 1, giving 2.
                while (father != -1)
                {
                    hierarchyNumber++;
                    if (hierarchyNumbers.ContainsKey(father))
                    {
                        hierarchyNumber += hierarchyNumbers[father];
                        break;
                    }

                    father = _hierarchies[father].Father;
                }

                hierarchyNumbers.Add(i, hierarchyNumber);
            }

            return hierarchyNumbers;
        }

        /// <summary>
        /// Unions the boxes of all contours by taking the smallest Left and Top and the largest
        /// Right and Bottom; null or empty arrays give Rect.Empty.
        /// </summary>
        protected Rect GetBoundingBox()
        {
            if (_contours == null || _contours?.Length == 0)
            {
                return Rect.Empty;
            }

            Rect box = _contours[0].BoundingBox();
            int left = box.Left;
            int top = box.Top;
            int right = box.Right;
            int bottom = box.Bottom;
            int length = _contours.Length;
            for (int i = 1; i < length; i++)
            {
                Rect contourBox = _contours[i].BoundingBox();
                if (contourBox.Left < left)
                {
                    left = contourBox.Left;
                }

                if (contourBox.Top < top)
                {
                    top = contourBox.Top;
                }

                if (contourBox.Right > right)
                {
                    right = contourBox.Right;
                }

                if (contourBox.Bottom > bottom)
                {
                    bottom = contourBox.Bottom;
                }
            }

            // Example: boxes with left, top, right, bottom of 0,0,10,5 and -2,3,8,12 give left -2,
            // top 0, right 10 and bottom 12, so Rect(-2, 0, 12, 12).
            int width = right - left;
            int height = bottom - top;
            return new Rect(left, top, width, height);
        }


        /// <summary>
        /// These start empty, so the projection properties return empty arrays until a constructor
        /// or the update method fills them.
        /// </summary>
        protected int[] _externalContourIndexes = Array.Empty<int>();
        protected int[] _outerContourIndexes = Array.Empty<int>();
        protected int[] _innerContourIndexes = Array.Empty<int>();

        /// <summary>
        /// Recomputes all three index arrays from nesting depth. Depth 0 goes to both external and
        /// outer, other even depths (an island inside a hole) go to outer only, and odd depths go
        /// to inner. If GetHierarchyNumbers returns an empty dictionary, all three become empty.
        /// </summary>
        protected void UpdateExternalOuterAndInnerContourIndexes()
        {
            Dictionary<int, int> hierarchyNumbers = GetHierarchyNumbers();
            List<int> externalContourIndexes = new List<int>();
            List<int> outerContourIndexes = new List<int>();
            List<int> innerContourIndexes = new List<int>();
            foreach (int index in hierarchyNumbers.Keys)
            {
                int hierarchyNumber = hierarchyNumbers[index];
                if (hierarchyNumber == 0)
                {
                    externalContourIndexes.Add(index);
                }

                if (hierarchyNumber % 2 == 0)
                {
                    outerContourIndexes.Add(index);
                }

                if (hierarchyNumber % 2 == 1)
                {
                    innerContourIndexes.Add(index);
                }
            }

            _externalContourIndexes = externalContourIndexes.ToArray();
            _outerContourIndexes = outerContourIndexes.ToArray();
            _innerContourIndexes = innerContourIndexes.ToArray();
        }
    }

    [DataContract]
    [KnownType(typeof(SimpleContour))]
    public class SimpleContour : ContourBase
    {
        #region Form

        /// <summary>
        /// The setter changes only this field; _contours, the index arrays and _boundingBox keep
        /// the contour given to the constructor.
        /// </summary>
        private ContourPoints _outerContour;

        [DataMember]
        public ContourPoints OuterContour
        {
            get => _outerContour;
            set => _outerContour = value;
        }

        #endregion

        public SimpleContour(ContourPoints outerContour)
        {
            _outerContour = outerContour;

            // AddContour starts from empty arrays here, so the contour lands at index 0 as a root.
            // The index arrays are then set directly to match rather than through the depth pass,
            // and _innerContourIndexes keeps its empty initial value.
            AddContour(_outerContour, -1);

            _externalContourIndexes = new int[1];
            _externalContourIndexes[0] = 0;

            _outerContourIndexes = new int[1];
            _outerContourIndexes[0] = 0;

            _boundingBox = GetBoundingBox();
        }

        public override IContour Clone()
        {
            // Cloning goes through the constructor, so the tree, index arrays and bounding box are
            // rebuilt from the cloned points.
            return new SimpleContour(_outerContour.Clone());
        }
    }

    [DataContract]
    [KnownType(typeof(AnnularContour))]
    public class AnnularContour : ContourBase
    {
        #region Form

        private ContourPoints _outerContour;
        private ContourPoints _innerContour;

        [DataMember]
        public ContourPoints OuterContour
        {
            get => _outerContour;
            set => _outerContour = value;
        }

        [DataMember]
        public ContourPoints InnerContour
        {
            get => _innerContour;
            set => _innerContour = value;
        }

        #endregion

        public AnnularContour(ContourPoints outerContour, ContourPoints innerContour)
        {
            _outerContour = outerContour;
            // The outer contour becomes root 0 and the inner contour becomes its only child at 1,
            // at depths 0 and 1, which is what the hard-coded index arrays below encode.
            AddContour(_outerContour, -1);

            _innerContour = innerContour;
            AddContour(_innerContour, 0);

            _externalContourIndexes = new int[1];
            _externalContourIndexes[0] = 0;

            _outerContourIndexes = new int[1];
            _outerContourIndexes[0] = 0;

            _innerContourIndexes = new int[1];
            _innerContourIndexes[0] = 1;

            _boundingBox = GetBoundingBox();
        }

        public override IContour Clone()
        {
            return new AnnularContour(_outerContour.Clone(), _innerContour.Clone());
        }
    }

    [DataContract]
    [KnownType(typeof(MultiHoleContour))]
    public class MultiHoleContour : ContourBase
    {
        #region Form

        private ContourPoints _outerContour;
        private ContourPoints[] _innerContours;

        [DataMember]
        public ContourPoints OuterContour
        {
            get => _outerContour;
            set => _outerContour = value;
        }

        #endregion


        public MultiHoleContour(ContourPoints outContour, ContourPoints[] innerContours)
        {
            _outerContour = outContour;
            _innerContours = innerContours;

            // Each hole is added under index 0, so hole i lands at i + 1 and AddContour chains the
            // holes as siblings; the inner index array below relies on that order.
            AddContour(_outerContour, -1);
            if (_innerContours != null)
            {
                foreach (ContourPoints innerContour in _innerContours)
                {
                    AddContour(innerContour, 0);
                }
            }

            _externalContourIndexes = new int[1];
            _externalContourIndexes[0] = 0;

            _outerContourIndexes = new int[1];
            _outerContourIndexes[0] = 0;

            // With null holes, the inner index array keeps its empty initial value.
            if (_innerContours != null)
            {
                _innerContourIndexes = new int[_innerContours.Length];
                for (int i = 0; i < _innerContours.Length; i++)
                {
                    _innerContourIndexes[i] = i + 1;
                }
            }

            _boundingBox = GetBoundingBox();
        }

        public override IContour Clone()
        {
            // Null or empty holes pass an empty array, so the clone's hole list is empty rather
            // than null.
            ContourPoints[] clonedInnerContours = Array.Empty<ContourPoints>();

            if (_innerContours != null && _innerContours.Length != 0)
            {
                clonedInnerContours = new ContourPoints[_innerContours.Length];
                for (int i = 0; i < _innerContours.Length; i++)
                {
                    clonedInnerContours[i] = _innerContours[i].Clone();
                }

                return new MultiHoleContour(_outerContour.Clone(), clonedInnerContours);
            }

            return new MultiHoleContour(_outerContour.Clone(), clonedInnerContours);
        }
    }
}

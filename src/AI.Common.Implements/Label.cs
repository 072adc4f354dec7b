/*
 * Defines labels that name a class index within a named group, and the group that hands them out.
 * LabelGroup checks at registration that the index and the name are both unused, and that the
 * runtime type of each extra-info object is one of the group's allowed types. It then builds a
 * Label stamped with the group name. Labels compare by value (name, index, group name and the
 * extra infos in order) and round-trip through JSON via the shared serialization helper.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AI.Common.Implements
{
    using AI.Common.Interface;
    using System.Runtime.Serialization;

    [DataContract]
    [KnownType(typeof(Label))]
    public class Label : ILabel
    {
        private string _name;
        private int _index;
        private string _groupName;

        /// <summary>
        /// Optional ordered list of extra facts; may be null, and a null list is not equal to an
        /// empty one in Equals.
        /// </summary>
        private IReadOnlyList<ILabelExtraInfo> _extraInfos;
        [DataMember]
        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                this._name = value;
            }

        }

        [DataMember]
        public string GroupName
        {
            get
            {
                return _groupName;
            }
            set
            {
                this._groupName = value;
            }

        }

        [DataMember]
        public int Index
        {
            get
            {
                return _index;
            }
            set
            {
                _index = value;
            }
        }
        [DataMember]
        public IReadOnlyList<ILabelExtraInfo> ExtraInfos
        {
            get { return this._extraInfos; }
            set { this._extraInfos = value; }
        }

        public Label(string name, int index, string groupName, IReadOnlyList<ILabelExtraInfo> extraInfos = null)
        {
            this._name = name;
            this._index = index;
            this._groupName = groupName;
            this._extraInfos = extraInfos;
        }

        /// <summary>
        /// Builds a new list holding the same info objects, so the clone and the original share
        /// info instances but not the list; a null list stays null.
        /// </summary>
        public ILabel Clone()
        {
            List<ILabelExtraInfo> extraInfos = null;
            if (this._extraInfos != null)
            {
                extraInfos = new List<ILabelExtraInfo>();
                foreach (var info in this._extraInfos)
                {
                    extraInfos.Add(info);
                }
            }
            return new Label(this._name, this._index, this._groupName, extraInfos);
        }

        public override string ToString()
        {
            return SerializeDeserializeHelper.SerializeToJsonString<Label>(this);
        }

        public static Label FromString(string str)
        {
            return SerializeDeserializeHelper.DeserializeJsonResult<Label>(str);
        }

        /// <summary>
        /// Hashes only the extra-info count, not the infos themselves, which still agrees with
        /// Equals because equal labels always have equal counts.
        /// </summary>
        public override int GetHashCode()
        {
            return $"{this._name}-{this._index}-{this._groupName}-{this._extraInfos?.Count}".GetHashCode();
        }

        #region IEquatable<>
        public bool Equals(Label label)
        {
            return Equals(this, label);
        }
        #endregion

        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is Label))
            {
                return false;
            }

            Label other = (Label)obj;
            return Equals(this, other);
        }

        /// <summary>
        /// Checks identity first, then fields in order. Two null extra-info lists are equal, but
        /// one null and one empty are not. Infos are compared position by position, so the same
        /// infos in a different order make labels unequal.
        /// </summary>
        public static bool Equals(Label one, Label other)
        {
            if (ReferenceEquals(one, other))
                return true;
            if (ReferenceEquals(one, null) || ReferenceEquals(other, null))
                return false;
            if (one.Name != other.Name)
                return false;
            if (one.Index != other.Index)
                return false;
            if (one.GroupName != other.GroupName)
                return false;

            if ((one.ExtraInfos == null && other.ExtraInfos != null) || (one.ExtraInfos != null && other.ExtraInfos == null))
                return false;
            if (one.ExtraInfos == null && other.ExtraInfos == null)
                return true;
            if (one.ExtraInfos.Count != other.ExtraInfos.Count)
                return false;
            for (int i = 0; i < one.ExtraInfos.Count; i++)
            {
                if (!object.Equals(one.ExtraInfos[i], other.ExtraInfos[i]))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Routes to the static Equals, so comparing with == gives true for two nulls and false for
        /// one null, without throwing.
        /// </summary>
        public static bool operator ==(Label left, Label right)
        {
            return Label.Equals(left, right);
        }

        public static bool operator !=(Label left, Label right)
        {
            return !Label.Equals(left, right);
        }
    }

    public class LabelGroup : ILabelGroup
    {
        private string _name;
        public string Name { get { return _name; } }

        private List<ILabel> _labels = new List<ILabel>();
        /// <summary>
        /// Allowed runtime types for extra infos; stays empty when the constructor gets null.
        /// </summary>
        readonly private List<Type> _validLabelExtraInfoTypes = new List<Type>();


        public IReadOnlyList<ILabel> Labels { get { return this._labels; } }
        public IReadOnlyList<Type> ValidLabelExtraInfoTypes { get { return this._validLabelExtraInfoTypes; } }

        /// <summary>
        /// If any type does not implement ILabelExtraInfo, this throws ArgumentException and the
        /// allowed-type list is left unreplaced.
        /// </summary>
        public LabelGroup(string name, List<Type> validLabelExtraInfoTypes)
        {
            this._name = name;
            if (validLabelExtraInfoTypes != null)
            {
                foreach (var t in validLabelExtraInfoTypes)
                {
                    if (!typeof(ILabelExtraInfo).IsAssignableFrom(t))
                    {
                        throw new ArgumentException("Unexpected type " + t + " in LabelGroup " + name + " .");
                    }
                }
                this._validLabelExtraInfoTypes = validLabelExtraInfoTypes;
            }
        }

        /// <summary>
        /// Index is checked before name, so an input repeating both reports the index. Extra infos
        /// must match an allowed type exactly by GetType, so a subclass of an allowed type is
        /// rejected.
        /// </summary>
        public void RegistLabel(int labelIndex, string labelName, IReadOnlyList<ILabelExtraInfo> extraInfos = null)
        {
            if (this.ContainsLabel(labelIndex))
            {
                throw new ArgumentException("Repeated labelIndex:" + labelIndex + " in LabelGroup " + this._name + " .", nameof(labelIndex));
            }
            if (this.ContainsLabel(labelName))
            {
                throw new ArgumentException("Repeated labelName:" + labelName + " in LabelGroup " + this._name + " .", nameof(labelName));
            }

            if (extraInfos != null && this._validLabelExtraInfoTypes != null)
            {
                foreach (var e in extraInfos)
                {
                    if (!this._validLabelExtraInfoTypes.Contains(e.GetType()))
                    {
                        throw new ArgumentException("Unexpected extraInfo type :" + e.GetType() + " in LabelGroup " + this._name + " .", nameof(extraInfos));
                    }
                }
            }
            var label = new Label(labelName, labelIndex, this._name, extraInfos);
            // Labels keep registration order, which is the order the Labels property exposes.
            this._labels.Add(label);
        }

        /// <summary>
        /// Linear search; returns null when no label has the index.
        /// </summary>
        public ILabel GetLabel(int labelIndex)
        {
            return this._labels.Find(a => a.Index == labelIndex);
        }

        public bool ContainsLabel(int index)
        {
            var label = this._labels.Find(a => a.Index == index);
            return label == null ? false : true;
        }
        /// <summary>
        /// Name match uses string equality, so it is exact and case-sensitive.
        /// </summary>
        public bool ContainsLabel(string labelName)
        {
            var label = this._labels.Find(a => a.Name == labelName);
            return label == null ? false : true;
        }
    }
}

/*
 * Holds a single string value for a label's extra info, restricted to the member names of one enum
 * chosen by each subclass. The base setter checks any new value against PossibleValues, which both
 * subclasses rebuild from their enum on every read. The constructors pass the enum value's name
 * through that setter. The two concrete types compare, hash and serialize by that string alone,
 * and their equality code differs only in type.
 */
using AI.Common.Interface;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace AI.Common.Implements
{
    [DataContract]
    [KnownType(typeof(LabelExtraInfoBase))]
    public abstract class LabelExtraInfoBase : ILabelExtraInfo
    {
        /// <summary>
        /// Backing string shared with subclasses, which read it directly when hashing.
        /// </summary>
        protected string _value;

        public abstract IReadOnlyList<string> PossibleValues { get; }

        [DataMember]
        public string Value
        {
            get
            {
                return _value;
            }
            set
            {
                // Assigning the current value again skips validation, so re-setting the same
                // string never throws. Any other value, including null once a value is set, must
                // be one of PossibleValues or ArgumentException is thrown.
                if (_value != value)
                {
                    if (!this.PossibleValues.Contains(value))
                    {
                        throw new ArgumentException("Unexpected LabelExtraInfo value.");
                    }
                    _value = value;
                }

            }
        }

    }


    [DataContract]
    [KnownType(typeof(LesionMalignantDegreeLabelExtraInfo))]
    public class LesionMalignantDegreeLabelExtraInfo : LabelExtraInfoBase
    {
        #region IValidableObject

        public override IReadOnlyList<string> PossibleValues
        {
            get
            {
                // Builds a fresh list on each access from the enum's defined values converted to
                // their names, so callers can't change the allowed set and each Value check pays
                // for the rebuild.
                var possibleValues = new List<string>();
                var names = Enum.GetValues(typeof(EnumLesionMalignantDegree));
                foreach (var name in names)
                {
                    possibleValues.Add(name.ToString());
                }
                return possibleValues;
            }
        }

        #endregion

        public LesionMalignantDegreeLabelExtraInfo(EnumLesionMalignantDegree value)
            : base()
        {
            // Goes through the validating setter, so a numeric value outside the enum whose
            // ToString is not a member name throws ArgumentException.
            this.Value = value.ToString();
        }

        #region Override

        public override string ToString()
        {
            return SerializeDeserializeHelper.SerializeToJsonString<LesionMalignantDegreeLabelExtraInfo>(this);
        }

        public static LesionMalignantDegreeLabelExtraInfo FromString(string str)
        {
            return SerializeDeserializeHelper.DeserializeJsonResult<LesionMalignantDegreeLabelExtraInfo>(str);
        }

        public override int GetHashCode()
        {
            // Hash uses only the value string; interpolation turns a null value into an empty
            // string, so null hashes the same as an empty value.
            return $"{this._value}".GetHashCode();
        }

        #region IEquatable<>
        public bool Equals(LesionMalignantDegreeLabelExtraInfo other)
        {
            return Equals(this, other);
        }
        #endregion

        /// <summary>
        /// Label equality reaches this override through object.Equals when it compares extra-info
        /// lists element by element.
        /// </summary>
        public override bool Equals(object obj)
        {

            // A LesionInvolvedScopeLabelExtraInfo never equals this type even when it carries the
            // same string, because this type test fails first.
            if (obj == null || !(obj is LesionMalignantDegreeLabelExtraInfo))
            {
                return false;
            }

            LesionMalignantDegreeLabelExtraInfo other = (LesionMalignantDegreeLabelExtraInfo)obj;
            return Equals(this, other);
        }

        /// <summary>
        /// Equal when both are the same reference, or both are non-null with Value strings that
        /// match by ordinal, case-sensitive comparison.
        /// </summary>
        public static bool Equals(LesionMalignantDegreeLabelExtraInfo one, LesionMalignantDegreeLabelExtraInfo other)
        {
            if (ReferenceEquals(one, other))
                return true;
            if (ReferenceEquals(one, null) || ReferenceEquals(other, null))
                return false;
            if (one.Value != other.Value)
                return false;
            return true;
        }

        /// <summary>
        /// Operators route through the static Equals, so null operands are handled without
        /// throwing.
        /// </summary>
        public static bool operator ==(LesionMalignantDegreeLabelExtraInfo left, LesionMalignantDegreeLabelExtraInfo right)
        {
            return LesionMalignantDegreeLabelExtraInfo.Equals(left, right);
        }

        public static bool operator !=(LesionMalignantDegreeLabelExtraInfo left, LesionMalignantDegreeLabelExtraInfo right)
        {
            return !LesionMalignantDegreeLabelExtraInfo.Equals(left, right);
        }
        #endregion

    }

    [DataContract]
    [KnownType(typeof(LesionInvolvedScopeLabelExtraInfo))]
    public class LesionInvolvedScopeLabelExtraInfo : LabelExtraInfoBase
    {
        #region IValidableObject

        public override IReadOnlyList<string> PossibleValues
        {
            get
            {
                var possibleValues = new List<string>();
                var names = Enum.GetValues(typeof(EnumLesionInvolvedScope));
                foreach (var name in names)
                {
                    possibleValues.Add(name.ToString());
                }
                return possibleValues;
            }
        }

        #endregion

        public LesionInvolvedScopeLabelExtraInfo(EnumLesionInvolvedScope value)
            : base()
        {
            // Same validation path as the other subclass: the enum member's name must appear in
            // PossibleValues.
            this.Value = value.ToString();
        }

        #region Override

        public override string ToString()
        {
            return SerializeDeserializeHelper.SerializeToJsonString<LesionInvolvedScopeLabelExtraInfo>(this);
        }

        public static LesionInvolvedScopeLabelExtraInfo FromString(string str)
        {
            return SerializeDeserializeHelper.DeserializeJsonResult<LesionInvolvedScopeLabelExtraInfo>(str);
        }

        public override int GetHashCode()
        {
            return $"{this._value}".GetHashCode();
        }

        #region IEquatable<>
        public bool Equals(LesionInvolvedScopeLabelExtraInfo other)
        {
            return Equals(this, other);
        }
        #endregion

        public override bool Equals(object obj)
        {

            // The type test fails for any object not of this class, including other extra-info
            // kinds carrying the same string.
            if (obj == null || !(obj is LesionInvolvedScopeLabelExtraInfo))
            {
                return false;
            }

            LesionInvolvedScopeLabelExtraInfo other = (LesionInvolvedScopeLabelExtraInfo)obj;
            return Equals(this, other);
        }

        /// <summary>
        /// Compares Value strings with ordinal equality after the reference and null checks.
        /// </summary>
        public static bool Equals(LesionInvolvedScopeLabelExtraInfo one, LesionInvolvedScopeLabelExtraInfo other)
        {
            if (ReferenceEquals(one, other))
                return true;
            if (ReferenceEquals(one, null) || ReferenceEquals(other, null))
                return false;
            if (one.Value != other.Value)
                return false;
            return true;
        }

        public static bool operator ==(LesionInvolvedScopeLabelExtraInfo left, LesionInvolvedScopeLabelExtraInfo right)
        {
            return LesionInvolvedScopeLabelExtraInfo.Equals(left, right);
        }

        public static bool operator !=(LesionInvolvedScopeLabelExtraInfo left, LesionInvolvedScopeLabelExtraInfo right)
        {
            return !LesionInvolvedScopeLabelExtraInfo.Equals(left, right);
        }
        #endregion

    }
}

/*
 * Holds a set of type-to-value descriptions and checks every pair against a per-subclass table of
 * allowed values for each type.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using AI.Common.Interface;

namespace AI.Common.Implements
{
    [DataContract]
    [KnownType(typeof(DescriptionBase))]
    public abstract class DescriptionBase : IDescription
    {
        protected Dictionary<string, string> _descriptions = new Dictionary<string, string>();
        protected abstract Dictionary<string, string[]> PossibleDescriptionTypeAndValues { get; }

        public abstract IDescription Clone();


        public IReadOnlyDictionary<string, string> Descriptions
        {
            get => _descriptions;
            set
            {
                // All pairs are checked before anything is stored, so a rejected set throws
                // ArgumentException and leaves the current descriptions in place; accepted pairs
                // are copied into a new dictionary.
                foreach (string type in value.Keys)
                {
                    if (!IsValidDescriptionTypeAndValue(type, value[type]))
                    {
                        throw new System.ArgumentException("Unexpected description type or value.");
                    }
                }

                _descriptions = value.ToDictionary(d => d.Key, d => d.Value);
            }
        }

        public bool IsValidDescriptionType(string descriptionType)
        {
            return PossibleDescriptionTypeAndValues.ContainsKey(descriptionType);
        }

        public bool IsValidDescriptionTypeAndValue(string descriptionType, string descriptionValue)
        {
            if (!IsValidDescriptionType(descriptionType))
            {
                return false;
            }

            // A value matches only if the allowed array holds an equal string, using default
            // ordinal, case-sensitive string equality.
            return PossibleDescriptionTypeAndValues[descriptionType].Contains(descriptionValue);
        }
    }
}

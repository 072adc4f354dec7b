/*
 * Tests labels, label groups and label extra infos. A LabelGroup is built with a list of allowed
 * extra-info types. RegistLabel adds a label under a unique index and a unique name, and GetLabel
 * and ContainsLabel look it up. Each refused registration reports the rule it broke through
 * ParamName. Labels compare by name, index, group and extra-info values, and clone into
 * independent copies. An extra info accepts only values from its PossibleValues.
 */
using System;
using System.Collections.Generic;
using AI.Common.Implements;
using AI.Common.Interface;
using Xunit;

namespace AI.Common.Tests
{
    public class LabelTests
    {
        /// <summary>
        /// Each call returns a new instance, so the equality checks below compare extra infos by
        /// value, not by reference.
        /// </summary>
        private static LesionMalignantDegreeLabelExtraInfo Malignant() => new LesionMalignantDegreeLabelExtraInfo(EnumLesionMalignantDegree.Malignant);

        [Fact]
        public void LabelGroupRegistersAndFindsLabels()
        {
            var group = new LabelGroup("thyroid", new List<Type> { typeof(LesionMalignantDegreeLabelExtraInfo) });
            group.RegistLabel(1, "nodule", new[] { Malignant() });
            group.RegistLabel(2, "cyst");

            ILabel label = group.GetLabel(1);
            Assert.Equal(("nodule", 1, "thyroid"), (label.Name, label.Index, label.GroupName));
            Assert.Equal(Malignant(), Assert.Single(((Label)label).ExtraInfos));
            // An unknown index returns null rather than throwing.
            Assert.Null(group.GetLabel(3));
            Assert.True(group.ContainsLabel(2) && group.ContainsLabel("cyst"));
            // Name lookup is case-sensitive, so "Cyst" does not match "cyst".
            Assert.False(group.ContainsLabel(3) || group.ContainsLabel("Cyst"));
        }

        [Fact]
        public void LabelGroupRefusesRepeatsAndExtraInfosItDoesNotAllow()
        {
            var group = new LabelGroup("thyroid", new List<Type> { typeof(LesionMalignantDegreeLabelExtraInfo) });
            group.RegistLabel(1, "nodule");
            // The ParamName says which rule failed: a repeated index, a repeated name, or an
            // extra-info type outside the group's list.
            Assert.Equal("labelIndex", Assert.Throws<ArgumentException>(() => group.RegistLabel(1, "cyst")).ParamName);
            Assert.Equal("labelName", Assert.Throws<ArgumentException>(() => group.RegistLabel(2, "nodule")).ParamName);
            var scope = new LesionInvolvedScopeLabelExtraInfo(EnumLesionInvolvedScope.Local);
            Assert.Equal("extraInfos", Assert.Throws<ArgumentException>(() => group.RegistLabel(2, "cyst", new ILabelExtraInfo[] { scope })).ParamName);
            // A null type list allows no extra infos, and a type that is not an extra info is
            // refused when the group is built.
            Assert.Throws<ArgumentException>(() => new LabelGroup("none", null).RegistLabel(1, "nodule", new[] { Malignant() }));
            Assert.Throws<ArgumentException>(() => new LabelGroup("bad", new List<Type> { typeof(string) }));
            // The refused registrations add nothing, so only "nodule" remains.
            Assert.Single(group.Labels);
        }

        [Fact]
        public void LabelsCompareByValueAndCloneAsEqualCopies()
        {
            var label = new Label("nodule", 1, "thyroid", new[] { Malignant() });
            Assert.True(label == new Label("nodule", 1, "thyroid", new[] { Malignant() }));
            // A label without the extra info, or with a different value for it, is not equal.
            Assert.False(label == new Label("nodule", 1, "thyroid"));
            Assert.False(label == new Label("nodule", 1, "thyroid", new[] { new LesionMalignantDegreeLabelExtraInfo(EnumLesionMalignantDegree.Benign) }));
            Assert.False(label == new Label("nodule", 2, "thyroid", new[] { Malignant() }));
            Assert.False(label == new Label("nodule", 1, "breast", new[] { Malignant() }));
            Assert.False(label == null);

            var clone = (Label)label.Clone();
            Assert.True(clone == label);
            Assert.NotSame(label, clone);
            // Renaming the clone leaves the original's name unchanged.
            clone.Name = "cyst";
            Assert.Equal("nodule", label.Name);
        }

        [Fact]
        public void ExtraInfoRefusesAValueOutsideItsPossibleValues()
        {
            var degree = Malignant();
            // Only the listed names are accepted, so a value taken from another extra info's set
            // throws.
            Assert.Equal(new[] { "Benign", "Malignant" }, degree.PossibleValues);
            Assert.Throws<ArgumentException>(() => degree.Value = "Unknown");
            Assert.Throws<ArgumentException>(() => new LesionInvolvedScopeLabelExtraInfo(EnumLesionInvolvedScope.Local).Value = "Malignant");
            degree.Value = "Benign";
            Assert.Equal("Benign", degree.Value);
        }
    }
}

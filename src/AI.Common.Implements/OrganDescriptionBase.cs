using AI.Common.Interface;
using AI.Common.Interface.Calculator;
using AI.Common.Interface.InferenceNetwork;

namespace AI.Common.Implements
{
    /// <summary>
    /// Abstract class of organ description in Task Containers
    /// </summary>
    public abstract class OrganDescriptionBase : Task
    {

        #region fields and properties
        /// <summary>
        /// Defaults to true, so the organ check applies unless a derived task turns it off. Nothing
        /// in this base class reads the flag.
        /// </summary>
        protected bool _enableOrganCheck = true; // Control whether need to recognize organ. 
                                                //If EnableOrganCheck is false, the organ description is forced to do, otherwise, the organ description can only be done when organs is found in the image.
        #endregion
    }
}

using AI.Common.Interface;

namespace AI.Common.Implements
{
    /// <summary>
    /// Abstract class of lesion contour segmentation in Task Containers
    /// </summary>
    public abstract class LesionContourSegmentationBase : Task
    {

        #region fields and properties
        /// <summary>
        /// This class never reads the flag itself; derived tasks decide how to honor it.
        /// </summary>
        protected bool _enableLesionCheck = true; // Control whether need to recognize lesion. 
                                                 //If EnableLesionCheck is false, the lesion contour segmentation is forced to do, otherwise, the lesion contour segmentation can only be done when lesion is found in the image.
        #endregion
    }
}

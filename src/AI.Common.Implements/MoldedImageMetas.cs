/*
 * Holds thirteen integer image measurements: the network input height, width and channel count,
 * the original image height and width, an ROI rectangle and a mold rectangle, each rectangle given
 * as top, left, height and width. Every property reads and writes its backing field directly with
 * no checks, so zero, negative or mismatched values are stored exactly as given. The three
 * constructors set all thirteen values, all but the four mold values, or none; any field left
 * unset keeps the int default of 0.
 */
using AI.Common.Interface;
using Microsoft.ML.OnnxRuntime;

namespace AI.Common.Implements
{
    public class MoldedImageMetas
    {
        /// <summary>
        /// Input size expected by the network, kept apart from the original image size so that
        /// callers can compare the two.
        /// </summary>
        private int _netImgInputHeight;
        private int _netImgInputWidth;
        private int _netImgInputChannels;

        private int _origImgHeight;
        private int _origImgWidth;

        /// <summary>
        /// Only the top-left corner and the size are stored; the opposite edges must be derived,
        /// for example left 10 and width 50 give 60 for the right edge.
        /// </summary>
        private int _roiRectTop;
        private int _roiRectLeft;
        private int _roiRectHeight;
        private int _roiRectWidth;

        /// <summary>
        /// Same corner-plus-size layout as the ROI; only the thirteen-argument constructor or the
        /// Mold setters give these fields values other than 0.
        /// </summary>
        private int _moldTop;
        private int _moldLeft;
        private int _moldHeight;
        private int _moldWidth;
              

        /// <summary>
        /// Each property is a plain pass-through, so setting one value never changes or checks a
        /// related one, such as an ROI that extends past the original image.
        /// </summary>
        public int NetImgInputHeight
        {
            get
            {
                return _netImgInputHeight;
            }

            set
            {
                _netImgInputHeight = value;
            }
        }

        public int NetImgInputWidth
        {
            get
            {
                return _netImgInputWidth;
            }

            set
            {
                _netImgInputWidth = value;
            }
        }

        public int NetImgInputChannels
        {
            get
            {
                return _netImgInputChannels;
            }

            set
            {
                _netImgInputChannels = value;
            }
        }

        public int OrigImgHeight
        {
            get
            {
                return _origImgHeight;
            }

            set
            {
                _origImgHeight = value;
            }
        }

        public int OrigImgWidth
        {
            get
            {
                return _origImgWidth;
            }

            set
            {
                _origImgWidth = value;
            }
        }

        public int ROIRectTop
        {
            get
            {
                return _roiRectTop;
            }

            set
            {
                _roiRectTop = value;
            }
        }

        public int ROIRectLeft
        {
            get
            {
                return _roiRectLeft;
            }

            set
            {
                _roiRectLeft = value;
            }
        }

        public int ROIRectHeight
        {
            get
            {
                return _roiRectHeight;
            }

            set
            {
                _roiRectHeight = value;
            }
        }

        public int ROIRectWidth
        {
            get
            {
                return _roiRectWidth;
            }

            set
            {
                _roiRectWidth = value;
            }
        }

        public int MoldTop
        {
            get
            {
                return _moldTop;
            }

            set
            {
                _moldTop = value;
            }
        }

        public int MoldLeft
        {
            get
            {
                return _moldLeft;
            }

            set
            {
                _moldLeft = value;
            }
        }

        public int MoldHeight
        {
            get
            {
                return _moldHeight;
            }

            set
            {
                _moldHeight = value;
            }
        }

        public int MoldWidth
        {
            get
            {
                return _moldWidth;
            }

            set
            {
                _moldWidth = value;
            }
        }


        /// <summary>
        /// Every argument is an int and each rectangle takes top, left, height, width in that
        /// order, so swapped arguments compile and are stored without any error.
        /// </summary>
        public MoldedImageMetas(int netImgInputH, int netImgInputW, int netImgInputC,
            int origImgH, int origImgW,
            int roiRectT, int roiRectL, int roiRectH, int roiRectW,
            int moldT,int moldL,int moldH,int moldW)            
        {
            _netImgInputHeight = netImgInputH;
            _netImgInputWidth = netImgInputW;
            _netImgInputChannels = netImgInputC;

            _origImgHeight = origImgH;
            _origImgWidth = origImgW;

            _roiRectTop = roiRectT;
            _roiRectLeft = roiRectL;
            _roiRectHeight = roiRectH;
            _roiRectWidth = roiRectW;

            _moldTop = moldT;
            _moldLeft = moldL;
            _moldHeight = moldH;
            _moldWidth = moldW;
        }

        /// <summary>
        /// Leaves the four mold fields at 0, so MoldHeight and MoldWidth read 0 until their setters
        /// are called.
        /// </summary>
        public MoldedImageMetas(int netImgInputH, int netImgInputW, int netImgInputC,
            int origImgH, int origImgW,
            int roiRectT, int roiRectL, int roiRectH, int roiRectW)            
        {
            _netImgInputHeight = netImgInputH;
            _netImgInputWidth = netImgInputW;
            _netImgInputChannels = netImgInputC;

            _origImgHeight = origImgH;
            _origImgWidth = origImgW;

            _roiRectTop = roiRectT;
            _roiRectLeft = roiRectL;
            _roiRectHeight = roiRectH;
            _roiRectWidth = roiRectW;

        }


        /// <summary>
        /// Every field starts at 0; values must come later through the property setters.
        /// </summary>
        public MoldedImageMetas()
        {
        }
    }
}

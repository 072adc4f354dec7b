/*
 * Describes the rectangular or steered image area of a linear-array ultrasound scan. It is defined
 * by center depth, depth span, beam position, width span, a maximum scan width and a steer angle.
 * OnValueChange checks these values and rebuilds _geometry: a Rectangle when steer is within 1e-6
 * of zero, otherwise a Parallelogram tilted by the steer angle. OnGeometryChange goes the other
 * way and copies a geometry's center and sides back into the fields.
 */
using System;
using System.Runtime.Serialization;
using AI.Common.Interface;

namespace AI.Common.Implements;

[DataContract]
[KnownType(typeof(LinearArrayUltrasoundImageRegion))]
public class LinearArrayUltrasoundImageRegion : UltrasoundImageRegionBase
{
    private double _steer;  // The rotation angle of the sector in a counterclockwise direction (single: deg)

    [DataMember]
    public double Steer
    {
        get => _steer;

        set
        {
            // Changes smaller than 1e-6 are ignored, so setting the same steer again neither
            // revalidates nor rebuilds the geometry.
            if (!MathHelper.AlmostEqual(_steer, value))
            {
                _steer = value;
                OnValueChange();
            }
        }
    }

    public LinearArrayUltrasoundImageRegion(int centerDepth, int depthSpan, double beamPosition, double widthSpan, double scanMaxWidth, double steer = 0)
    {
        _centerDepth = centerDepth;
        _depthSpan = depthSpan;
        _widthSpan = widthSpan;
        _beamPosition = beamPosition;
        _scanMaxWidth = scanMaxWidth;
        _steer = steer;
        // Validation and geometry building happen at construction, so invalid arguments throw
        // before the object exists.
        OnValueChange();
    }

    protected override void OnValueChange()
    {
        // Negative values are rejected, but zero passes every check. WidthSpan must not exceed
        // ScanMaxWidth, so a width of 80 with a maximum of 60 throws.
        if (_centerDepth < 0)
            throw new ArgumentException("CenterDepth should be greater than 0.", nameof(_centerDepth));
        if (_depthSpan < 0)
            throw new ArgumentException("DepthSpan should be greater than 0.", nameof(_depthSpan));
        if (_beamPosition < 0)
            throw new ArgumentException("BeamPosition should be greater than 0 for a LinearArrayUltrasoundImageRegion.", nameof(_beamPosition));
        if (_widthSpan < 0)
            throw new ArgumentException("WidthSpan should be greater than 0 for a LinearArrayUltrasoundImageRegion.", nameof(_widthSpan));
        if (_scanMaxWidth < 0)
            throw new ArgumentException("ScanMaxWidth should be greater than 0 for a LinearArrayUltrasoundImageRegion.", nameof(_scanMaxWidth));
        if (_widthSpan > _scanMaxWidth)
            throw new ArgumentException("WidthSpan should be less than or equal to ScanMaxWidth for a LinearArrayUltrasoundImageRegion.", nameof(_widthSpan));
        if (MathHelper.AlmostEqual(_steer, 0))
        {
            // Beam position and width are truncated to int, so a beam position of 12.7 places the
            // center at X = 12.
            _geometry = new Rectangle(new Point2D((int)_beamPosition, _centerDepth), (int)_widthSpan, _depthSpan);
        }
        else
        {
            _geometry = new Parallelogram(new Point2D((int)_beamPosition, _centerDepth),
                (int)_widthSpan,_depthSpan, (float)_steer);
        }

    }

    protected override void OnGeometryChange()
    {
        var objType = _geometry.GetType();
        // Exact type equality is used, so subclasses of Rectangle or Parallelogram are rejected
        // too.
        if (objType != typeof(Rectangle) && objType != typeof(Parallelogram))
            throw new ArgumentException("Geometry Type should be Rectangle or Parallelogram.", nameof(_geometry));

        if (_geometry.GetType() == typeof(Rectangle))
        {
            var rectangle = (Rectangle)_geometry;
            _beamPosition = rectangle.Center.X;
            _centerDepth = rectangle.Center.Y;
            _widthSpan = (int)rectangle.Width;
            _depthSpan = (int)rectangle.Height;
            // A Rectangle always means zero steer. Sizes are truncated to whole numbers, and
            // _scanMaxWidth is left unchanged and is not rechecked against the new width.
            _steer = 0;
        }

        if (_geometry.GetType() == typeof(Parallelogram))
        {
            var parallelogram = (Parallelogram)_geometry;
            _beamPosition = parallelogram.Center.X;
            _centerDepth = parallelogram.Center.Y;
            _widthSpan = (int)parallelogram.HorizontalSideLength;
            _depthSpan = (int)parallelogram.SlantSideLength;
            _steer = parallelogram.Angle;
        }
    }


    public override IGeometry Clone()
    {
        // Going through the constructor reruns validation and builds a new geometry instead of
        // sharing this instance's _geometry.
        return new LinearArrayUltrasoundImageRegion(_centerDepth, _depthSpan, _beamPosition, _widthSpan, _scanMaxWidth, _steer);
    }
}

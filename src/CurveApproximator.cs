/*
 * Reduces Rhino curves to lines, arcs and polylines within a distance tolerance, and offers a few
 * related polycurve repairs. SimplifyCurve, SimplifyCurveWithMaxRadius and ConvertToPolyline all
 * go through ApproximateCurve. It tries, in turn, a single line, point sampling when only a
 * polyline is wanted, one fitted arc, a per-segment rebuild for polycurves and ToArcsAndLines.
 * Last comes the recursive AppendApproximation, which splits at sharp kinks or at the
 * mid-parameter until each piece fits a line or an arc. A NaN maxRadius means no radius cap;
 * otherwise arcs over the cap go to ApproximateWithinMaxRadius. Other helpers close gaps between
 * polycurve segments by extending and trimming neighbours, build a fillet arc at a 2D corner,
 * refit a curve by cubic interpolation until its length matches, and merge runs of tangent arcs.
 */
using System;
using ZenviNia.Geometry;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using System.Collections.Generic;
using System.Linq;

internal static partial class CurveApproximator
{
  /// <summary>
  /// Returns the curve's own polyline when it already is one. Otherwise it simplifies with
  /// polylineOnly set and no radius cap, then reads the polyline from that result. Null input, or a
  /// result that is not a polyline, gives null.
  /// </summary>
  internal static Polyline ConvertToPolyline( Curve curve , double tolerance , double minimumLength , double angleTolerance )
  {
    if ( curve == null )
      return null ;
    var polyline = new Polyline ( ) ;
    if ( curve.TryGetPolyline( out polyline ) )
      return polyline ;
    Curve simplified = null ;
    simplified = CurveApproximator.SimplifyCurveWithMaxRadius( curve , tolerance , minimumLength , angleTolerance , true , double.NaN ) ;
    if ( simplified == null )
      return null ;
    if ( simplified.TryGetPolyline( out polyline ) )
      return polyline ;
    return null ;
  }

	/// <summary>
	/// Calls ApproximateCurve starting at the curve's own start point, with NaN as maxRadius so arc
	/// radii are not capped.
	/// </summary>
	internal static Curve SimplifyCurve( Curve curve , double tolerance , double minimumLength , double angleTolerance , bool polylineOnly )
	{
    return CurveApproximator.ApproximateCurve( curve , tolerance , minimumLength , angleTolerance , curve.PointAtStart , polylineOnly , double.NaN ) ;
  }

  /// <summary>
  /// Same as SimplifyCurve, except arcs with a radius above maxRadius are replaced through
  /// ApproximateWithinMaxRadius; NaN disables the cap.
  /// </summary>
  internal static Curve SimplifyCurveWithMaxRadius( Curve curve , double tolerance , double minimumLength , double angleTolerance , bool polylineOnly , double maxRadius )
  {
    return CurveApproximator.ApproximateCurve( curve , tolerance , minimumLength , angleTolerance , curve.PointAtStart , polylineOnly , maxRadius ) ;
  }

  /// <summary>
  /// Tests IsLinear first. An ArcCurve must also have its mid-parameter point within tolerance of
  /// the finite start-to-end chord. Any curve must finally have a MaxDeviation from that chord
  /// below tolerance.
  /// </summary>
  internal static bool IsNearlyLinear( Curve curve , double tolerance )
  {
    if ( curve.IsLinear( tolerance ) )
      return true ;
    if ( curve is ArcCurve )
    {
      var start = curve.PointAtStart ;
      var end = curve.PointAtEnd ;
      var chord = new Line( start , end ) ;
      Point3d midPoint = curve.PointAt( curve.Domain.Mid ) ;
      var closest = chord.ClosestPoint( midPoint , true ) ;
      if ( closest.DistanceTo( midPoint ) > tolerance )
        return false ;
    }
    return CurveApproximator.MaxDeviation( curve , new LineCurve ( curve.PointAtStart , curve.PointAtEnd ) , tolerance ) < tolerance ;
  }

  /// <summary>
  /// Returns the first result that applies, trying cheaper forms first. startPoint only matters in
  /// the polycurve and recursive stages, where it becomes the start of the first piece instead of
  /// the curve's own start.
  /// </summary>
  private static Curve ApproximateCurve( Curve curve , double tolerance , double minimumLength , double angleTolerance , Point3d startPoint , bool polylineOnly , double maxRadius )
  {
    if ( CurveApproximator.IsNearlyLinear( curve , tolerance ) )
      return new LineCurve ( curve.PointAtStart , curve.PointAtEnd ) ;
    if ( polylineOnly )
    {
      var polyline = new Polyline ( ) ;
      polyline.Add( curve.PointAtStart );
      if ( curve is PolyCurve polyCurve )
      {
        // Each kept segment is sampled from its own start, and its first point is skipped because
        // it repeats the previous end. A dropped segment makes the polyline jump straight to the
        // next kept segment's points.
        for ( var index = 0 ; index < polyCurve.SegmentCount ; index++ )
        {
          var segment = polyCurve.SegmentCurve( index ) ;
          // Segments whose ShortLineLength is below minimumLength are dropped from the polyline.
          if ( CurveApproximator.ShortLineLength( segment , tolerance ) < minimumLength )
            continue ;
          var segmentPolyline = new Polyline ( ) ;
          segmentPolyline.Add( segment.PointAtStart );
          CurveApproximator.AppendPolylinePoints( segment , segmentPolyline , tolerance , minimumLength , angleTolerance , segment.Domain.Min , segment.Domain.Max , segment.PointAtStart , segment.PointAtEnd ) ;
          if ( segmentPolyline.Count <= 1 )
            continue ;
          polyline.AddRange( segmentPolyline.Skip( 1 ) ) ;
        }
        return new PolylineCurve ( polyline ) ;
      }
      CurveApproximator.AppendPolylinePoints( curve , polyline , tolerance , minimumLength , angleTolerance , curve.Domain.Min , curve.Domain.Max , curve.PointAtStart , curve.PointAtEnd ) ;
      return new PolylineCurve ( polyline ) ;
    }
    if ( CurveApproximator.TryFitArc( curve , tolerance , out var fittedArc ) )
    {
      if ( !double.IsNaN( maxRadius ) && fittedArc.Radius > maxRadius )
        return CurveApproximator.ApproximateWithinMaxRadius( curve , tolerance , maxRadius ) ;
      return new ArcCurve ( fittedArc ) ;
    }
    var result = curve as PolyCurve ;
    var pieces = new List<Curve>();
    if ( result != null )
    {
      // RemoveNesting runs on a duplicate, so the caller's polycurve is not flattened in place.
      // Walking with currentPoint makes every piece start where the previous one ended, which
      // closes small gaps between segments.
      result = result.DuplicatePolyCurve( ) ;
      result.RemoveNesting( ) ;
      var currentPoint = startPoint ;
      for ( var index = 0 ; index < result.SegmentCount ; index++ )
      {
        var segment = result.SegmentCurve( index ) ;
        if ( segment.IsLinear( tolerance ) )
        {
          pieces.Add( new LineCurve ( currentPoint , segment.PointAtEnd ) ) ;
          currentPoint = segment.PointAtEnd ;
          continue ;
        }
        // A curved segment whose chord from currentPoint stays within tolerance still becomes a
        // single line.
        if ( CurveApproximator.MaxDeviation( new LineCurve ( currentPoint , segment.PointAtEnd ) , segment , tolerance ) < tolerance )
        {
          pieces.Add( new LineCurve ( currentPoint , segment.PointAtEnd ) ) ;
          currentPoint = segment.PointAtEnd ;
          continue ;
        }
        // The arc is rebuilt through currentPoint, the segment's mid-parameter point and its end
        // rather than taken from the segment, which keeps the chain connected.
        if ( segment.IsArc( tolerance ) )
        {
          var arc = new Arc ( currentPoint , segment.PointAt( segment.Domain.Mid ) , segment.PointAtEnd ) ;
          if ( !double.IsNaN( maxRadius ) && arc.Radius > maxRadius )
            pieces.AddRange( CurveApproximator.ApproximateWithinMaxRadius( segment , tolerance , maxRadius ).Explode( ) ) ;
          else
            pieces.Add( new ArcCurve ( arc ) ) ;
          currentPoint = segment.PointAtEnd ;
          continue ;
        }
        // Remaining segments are approximated recursively into a scratch polycurve whose pieces
        // are copied out; the next segment then starts at its end.
        var approximation = new PolyCurve ( ) ;
        CurveApproximator.AppendApproximation( segment , approximation , tolerance , angleTolerance , segment.Domain.Min , segment.Domain.Max , currentPoint , segment.PointAtEnd , maxRadius ) ;
        for ( var pieceIndex = 0 ; pieceIndex < approximation.SegmentCount ; pieceIndex++ )
          pieces.Add( approximation.SegmentCurve( pieceIndex ) ) ;
        currentPoint = approximation.PointAtEnd ;
      }
      // Only the first joined curve is returned. A null or empty join result gives null.
      var joined = Curve.JoinCurves( pieces , tolerance ) ;
      if ( joined == null || joined.Length < 1 )
        return null ;
      return joined[ 0 ] ;
    }
    var length = curve.GetLength( ) ;
    // The whole curve length is passed as the maximum piece length, so ToArcsAndLines is not made
    // to split on length alone.
    result = curve.ToArcsAndLines( tolerance , angleTolerance , minimumLength , length ) ;
    if ( result != null && result.IsValid )
      return result ;
    result = new PolyCurve ( ) ;
    // For a closed curve both ends of the recursion are startPoint. If the pieces do not close,
    // SetEndPoint snaps the end onto the start.
    if ( curve.IsClosed )
    {
      CurveApproximator.AppendApproximation( curve , result , tolerance , angleTolerance , curve.Domain.Min , curve.Domain.Max , startPoint , startPoint , maxRadius ) ;
      if ( !result.IsClosed )
        result.SetEndPoint( result.PointAtStart );
    }
    else
    {
      CurveApproximator.AppendApproximation( curve , result , tolerance , angleTolerance , curve.Domain.Min , curve.Domain.Max , startPoint , curve.PointAtEnd , maxRadius ) ;
      // Nothing is appended when the chord is under twice the tolerance. A three-point arc through
      // the start, the mid-parameter point and the end is used instead.
      if ( result.SegmentCount == 0 )
      {
        var arc = new Arc ( curve.PointAtStart , curve.PointAt( curve.Domain.Mid ) , curve.PointAtEnd ) ;
        if ( !double.IsNaN( maxRadius ) && arc.Radius > maxRadius )
        {
          var limited = CurveApproximator.ApproximateWithinMaxRadius( curve , tolerance , maxRadius ) ;
          for ( var index = 0 ; index < limited.SegmentCount ; index++ )
            result.Append( limited.SegmentCurve( index ) ) ;
        }
        else
          result.Append( arc ) ;
      }
    }
    return result ;
  }

  /// <summary>
  /// Appends lines and arcs for the parameter interval [t0, t1], running from startPoint to
  /// endPoint. It returns the parameter where its coverage ended: t1 after appending, or t0 when
  /// the span is under twice the tolerance. In the second case the caller's next call starts again
  /// at t0 and absorbs the short stretch.
  /// </summary>
  private static double AppendApproximation( Curve curve , PolyCurve result , double tolerance , double angleTolerance , double t0 , double t1 , Point3d startPoint , Point3d endPoint , double maxRadius )
  {
    // step is one thousandth of the full domain, e.g. 0.01 for [0, 10]. It offsets discontinuity
    // searches past t0 and samples tangents on both sides of a discontinuity.
    var step = curve.Domain.Length / 1000.0 ;
    var discontinuity = 0.0 ;
    if ( curve.GetNextDiscontinuity( Continuity.C1_continuous , t0 + step , t1 , out discontinuity ) && t1 - discontinuity > step )
    {
      var piece = curve.DuplicateCurve( ).Trim( t0 , discontinuity ) ;
      if ( piece != null )
      {
        var pieceStart = piece.PointAtStart ;
        var chordLength = pieceStart.DistanceTo( piece.PointAtEnd ) ;
        var found = true ;
        // A discontinuity whose piece from t0 has a chord under tolerance is skipped in favour of
        // the next one. found becomes false when no further discontinuity exists.
        while ( chordLength < tolerance )
        {
          if ( !curve.GetNextDiscontinuity( Continuity.C1_continuous , discontinuity + step , t1 , out var next ) )
          {
            found = false ;
            break ;
          }
          discontinuity = next ;
          piece = curve.DuplicateCurve( ).Trim( t0 , discontinuity ) ;
          if ( piece == null )
          {
            found = false ;
            break ;
          }
          pieceStart = piece.PointAtStart ;
          chordLength = pieceStart.DistanceTo( piece.PointAtEnd ) ;
        }
        piece = curve.Trim( discontinuity , t1 ) ;
        var remainingLength = piece.GetLength( ) ;
        if ( found && remainingLength > tolerance )
        {
          var tangentBefore = curve.TangentAt( discontinuity - step ) ;
          var tangentAfter = curve.TangentAt( discontinuity + step ) ;
          // IsParallelTo returns 1 only for vectors parallel within angleTolerance, so any other
          // value marks a real kink. The first half's returned parameter feeds the second call: if
          // the first half was too short and returned t0, the second call covers the whole
          // interval from t0.
          if ( tangentBefore.IsParallelTo( tangentAfter , angleTolerance ) != 1 )
          {
            var kinkPoint = curve.PointAt( discontinuity ) ;
            discontinuity = CurveApproximator.AppendApproximation( curve , result , tolerance , angleTolerance , t0 , discontinuity , startPoint , kinkPoint , maxRadius ) ;
            return CurveApproximator.AppendApproximation( curve , result , tolerance , angleTolerance , discontinuity , t1 , kinkPoint , endPoint , maxRadius ) ;
          }
        }
      }
    }
    var trimmed = curve.DuplicateCurve( ) ;
    // Trimming is skipped when [t0, t1] already matches the domain to within 0.00001.
    if ( Math.Abs( t0 - trimmed.Domain.Min ) > 0.00001 || Math.Abs( t1 - trimmed.Domain.Max ) > 0.00001 )
      trimmed = trimmed.Trim( t0 , t1 ) ;
    // A closed piece has a zero chord, so its arc length is used as the span.
    var span = trimmed.IsClosed ? trimmed.GetLength( ) : trimmed.PointAtStart.DistanceTo( trimmed.PointAtEnd ) ;
    if ( span < 2.0 * tolerance )
      return t0 ;
    var midParameter = ( t0 + t1 ) / 2.0 ;
    var midPoint = curve.PointAt( midParameter ) ;
    // Line tests run only when the whole curve is open. For a closed curve each interval ends as
    // an arc or is split further.
    if ( !curve.IsClosed )
    {
      var chord = new Line ( startPoint , endPoint ) ;
      if ( trimmed.IsLinear( tolerance ) )
      {
        if ( result.SegmentCount > 0 )
        {
          var lastSegment = result.SegmentCurve( result.SegmentCount - 1 ) ;
          // Instead of adding a collinear line, the previous line is stretched to endPoint. This
          // happens when startPoint lies within tolerance of the finite line from that line's
          // start to endPoint and SetEndPoint succeeds; Line.Unset then suppresses the append.
          if ( lastSegment.IsLinear( tolerance ) )
          {
            var extended = new Line ( lastSegment.PointAtStart , endPoint ) ;
            if ( startPoint.DistanceTo( extended.ClosestPoint( startPoint , true ) ) < tolerance && result.SetEndPoint( endPoint ) )
              chord = Line.Unset ;
          }
        }
        if ( chord.IsValid )
          result.Append( new LineCurve ( chord ) ) ;
        return t1 ;
      }
      if ( CurveApproximator.MaxDeviation( new LineCurve ( chord ) , trimmed , tolerance ) < tolerance )
      {
        result.Append( chord ) ;
        return t1 ;
      }
    }
    // The candidate arc passes through startPoint, the curve's mid-parameter point and endPoint;
    // the fitted arc only decides whether it is accepted.
    var arc = new ArcCurve ( new Arc ( startPoint , midPoint , endPoint ) ) ;
    var fittedArc = Arc.Unset ;
    // An interval shorter than two steps accepts the arc whether or not it fits, which bounds the
    // recursion depth.
    if ( CurveApproximator.TryFitArc( trimmed , tolerance , out fittedArc ) || t1 - t0 < 2.0 * step )
    {
      if ( result.SegmentCount > 0 )
      {
        var lastSegment = result.SegmentCurve( result.SegmentCount - 1 ) ;
        var lastArc = Arc.Unset ;
        // An arc whose center lies within tolerance of the last arc's center extends that arc
        // through SetEndPoint rather than adding a segment.
        if ( lastSegment.TryGetArc( out lastArc , tolerance ) && lastArc.Center.DistanceTo( arc.Arc.Center ) < tolerance && result.SetEndPoint( endPoint ) )
          arc = null ;
      }
      if ( arc != null )
      {
        if ( !double.IsNaN( maxRadius ) && arc.Radius > maxRadius )
        {
          var limited = CurveApproximator.ApproximateWithinMaxRadius( arc , tolerance , maxRadius ) ;
          for ( var index = 0 ; index < limited.SegmentCount ; index++ )
            result.Append( limited.SegmentCurve( index ) ) ;
        }
        else
          result.Append( arc ) ;
      }
      return t1 ;
    }
    // Without a direct fit, the arc is still accepted when both its end tangents match the curve's
    // within angleTolerance and MaxDeviation stays under tolerance.
    var tangent = arc.TangentAtStart ;
    if ( tangent.IsParallelTo( trimmed.TangentAtStart , angleTolerance ) == 1 )
    {
      tangent = arc.TangentAtEnd ;
      if ( tangent.IsParallelTo( trimmed.TangentAtEnd , angleTolerance ) == 1 && CurveApproximator.MaxDeviation( arc , trimmed , tolerance ) < tolerance )
      {
        if ( result.SegmentCount > 0 )
        {
          var lastSegment = result.SegmentCurve( result.SegmentCount - 1 ) ;
          var lastArc = Arc.Unset ;
          if ( lastSegment.TryGetArc( out lastArc , tolerance ) && lastArc.Center.DistanceTo( arc.Arc.Center ) < tolerance && result.SetEndPoint( endPoint ) )
            arc = null ;
        }
        if ( arc != null )
        {
          if ( !double.IsNaN( maxRadius ) && arc.Radius > maxRadius )
          {
            var limited = CurveApproximator.ApproximateWithinMaxRadius( arc , tolerance , maxRadius ) ;
            for ( var index = 0 ; index < limited.SegmentCount ; index++ )
              result.Append( limited.SegmentCurve( index ) ) ;
          }
          else
            result.Append( arc ) ;
        }
        return t1 ;
      }
    }
    // Otherwise the interval is bisected at the mid-parameter, and the first half's returned
    // parameter is chained into the second call.
    midParameter = CurveApproximator.AppendApproximation( curve , result , tolerance , angleTolerance , t0 , midParameter , startPoint , midPoint , maxRadius ) ;
    return CurveApproximator.AppendApproximation( curve , result , tolerance , angleTolerance , midParameter , t1 , midPoint , endPoint , maxRadius ) ;
  }

  /// <summary>
  /// Rebuilds a polycurve from its segments longer than minimumLength, treated as a closed loop.
  /// Each gap wider than tolerance / 10 is closed by extending both neighbours by up to
  /// minimumLength and trimming them at their intersection. If any gap cannot be closed, the input
  /// is returned.
  /// </summary>
  internal static PolyCurve JoinPolyCurveSegments( PolyCurve polyCurve , double minimumLength , double tolerance )
  {
    var segments = new List<Curve>();
    for ( var index = 0 ; index < polyCurve.SegmentCount ; index++ )
    {
      var segment = polyCurve.SegmentCurve( index ) ;
      if ( !( CurveApproximator.ShortLineLength( segment , tolerance ) > minimumLength ) )
        continue ;
      segments.Add( segment ) ;
    }
    // With fewer than three kept segments, the input is returned unchanged. Segments with ShortLineLength not
    // above minimumLength are left out of the result.
    if ( segments.Count < 3 )
      return polyCurve ;
    var gapTolerance = tolerance / 10.0 ;
    // With the last segment as the first previous, the first pass checks the wrap-around joint
    // from the last segment to the first.
    var previous = segments[ segments.Count - 1 ] ;

    for ( var index = 0 ; index < segments.Count ; index++ )
    {
      var current = segments[ index ] ;
      if ( previous.PointAtEnd.DistanceTo( current.PointAtStart ) > gapTolerance )
      {
        if ( !CurveApproximator.TrimToIntersection( ref previous , ref current , tolerance , minimumLength ) )
          return polyCurve ;

        // Both trimmed neighbours are written back. At index 0 the previous one is the last list
        // entry.
        segments[ index == 0 ? segments.Count - 1 : index - 1 ] = previous ;
        segments[ index ] = current ;
      }
      previous = current ;
    }
    var first = segments[ 0 ] ;

    // After the loop, previous is the last stored segment, so the last-to-first joint is checked
    // again against the updated list.
    if ( previous.PointAtEnd.DistanceTo( first.PointAtStart ) > gapTolerance )
    {
      if ( !CurveApproximator.TrimToIntersection( ref previous , ref first , tolerance , minimumLength ) )
        return polyCurve ;

      segments[ segments.Count - 1 ] = previous ;
      segments[ 0 ] = first ;
    }
    var joined = new PolyCurve ( ) ;
    foreach ( var segment in segments )
      joined.Append( segment ) ;

    return joined ;
  }

  /// <summary>
  /// Builds a fillet of the given radius in the XY plane, tangent to the legs start→corner and
  /// corner→end. Each leg is offset by radius toward the inside of the turn using cross products
  /// with the turn normal. The offset lines meet at the center, and stepping back by the offsets
  /// gives the tangent points. Example: start (0,0), corner (10,0), end (10,10) and radius 2 give
  /// offsets (0,2) and (-2,0), center (8,2), and tangent points (8,0) and (10,2).
  /// </summary>
  internal static Arc CreateFilletArc( Point2d start , Point2d corner , Point2d end , double radius )
  {
    var direction1 = new Vector3d ( corner.X - start.X , corner.Y - start.Y , 0.0 ) ;
    direction1.Unitize( ) ;
    var direction2 = new Vector3d ( end.X - corner.X , end.Y - corner.Y , 0.0 ) ;
    direction2.Unitize( ) ;
    var normal = Vector3d.CrossProduct( direction1 , direction2 ) ;
    var offset1 = Vector3d.CrossProduct( normal , direction1 ) ;
    var offset2 = Vector3d.CrossProduct( normal , direction2 ) ;
    offset1.Unitize( ) ;
    offset2.Unitize( ) ;
    offset1 *= radius ;
    offset2 *= radius ;
    var offsetStart1 = new Point3d ( start.X + offset1.X , start.Y + offset1.Y , 0.0 ) ;
    var offsetStart2 = new Point3d ( corner.X + offset2.X , corner.Y + offset2.Y , 0.0 ) ;
    var line1 = new Line ( offsetStart1 , direction1 ) ;
    var line2 = new Line ( offsetStart2 , direction2 ) ;
    Intersection.LineLine( line1 , line2 , out var parameter1 , out var parameter2 ) ;
    var center = line1.PointAt( parameter1 ) ;
    var tangentPoint1 = new Point3d ( center.X - offset1.X , center.Y - offset1.Y , 0.0 ) ;
    var tangentPoint2 = new Point3d ( center.X - offset2.X , center.Y - offset2.Y , 0.0 ) ;
    var axis1 = tangentPoint1 - center ;
    var axis2 = tangentPoint2 - center ;
    // The plane's X axis points at the first tangent point, so the arc starts there and sweeps the
    // angle returned by calcAngleBetweenVectors.
    var plane = new Plane ( center , axis1 , axis2 ) ;
    var angle = BasicOpenNurbs.calcAngleBetweenVectors( axis2 , axis1 ) ;
    return new Arc ( new Circle ( plane , radius ) , angle ) ;
  }

  /// <summary>
  /// Smoothly extends first at its end and second at its start by max_extension. If they still do
  /// not intersect, it extends each once more and retries. It then trims both at the intersection
  /// earliest along first. Both refs are replaced even when false is returned.
  /// </summary>
  private static bool TrimToIntersection( ref Curve first , ref Curve second , double tolerance, double max_extension )
  {
    first = first.Extend(CurveEnd.End, max_extension, CurveExtensionStyle.Smooth);
    second = second.Extend(CurveEnd.Start, max_extension, CurveExtensionStyle.Smooth);
    if(first == null || second == null)
      return false;
    var intersections = Intersection.CurveCurve(first, second, tolerance, tolerance);
    if(intersections == null || intersections.Count == 0)
    {
      first = first.Extend(CurveEnd.End, max_extension, CurveExtensionStyle.Smooth);
      second = second.Extend(CurveEnd.Start, max_extension, CurveExtensionStyle.Smooth);
      if(first == null || second == null)
        return false;
      intersections = Intersection.CurveCurve(first, second, tolerance, tolerance);
    }
    if(intersections == null || intersections.Count == 0)
      return false;
    var intersection = intersections.OrderBy((IntersectionEvent intersectionEvent) => intersectionEvent.ParameterA).First();
    first = first.Trim(first.Domain.Min, intersection.ParameterA);
    second = second.Trim(intersection.ParameterB, second.Domain.Max);
    return true;
  }

  internal static Curve FitInterpolatedCurve( Curve curve , int maxDivisions , double tolerance )
  {
    return CurveApproximator.FitInterpolatedCurveToLength( curve , maxDivisions , tolerance , Vector3d.Unset , Vector3d.Unset ) ;
  }

  /// <summary>
  /// Samples divisions + 1 points: the interior DivideByCount parameters plus both end points. It
  /// interpolates a degree-3 curve through them and doubles divisions (2, 4, 8, ...) until the
  /// fitted length is within tolerance of the original. If maxDivisions is passed first, the input
  /// curve is returned, which happens at once when maxDivisions is below 2. Tangents are applied
  /// only when startTangent is valid.
  /// </summary>
  internal static Curve FitInterpolatedCurveToLength( Curve curve , int maxDivisions , double tolerance , Vector3d startTangent , Vector3d endTangent )
  {
    var length = curve.GetLength( ) ;
    var divisions = 2 ;
    while ( divisions <= maxDivisions )
    {
      var points = new List<Point3d>();
      points.Add( curve.PointAtStart );
      foreach ( var parameter in curve.DivideByCount( divisions , false ) )
        points.Add( curve.PointAt( parameter ) );
      points.Add( curve.PointAtEnd );
      var fitted = startTangent.IsValid ? Curve.CreateInterpolatedCurve( points , 3 , CurveKnotStyle.Uniform , startTangent , endTangent ) : Curve.CreateInterpolatedCurve( points , 3 ) ;
      if ( Math.Abs( fitted.GetLength( ) - length ) < tolerance )
        return fitted ;

      divisions *= 2 ;
    }
    return curve ;
  }
  /// <summary>
  /// Rebuilds a polycurve from FlattenSegments' pieces. Non-final segments shorter than tolerance
  /// are dropped, each kept segment is moved to start at the previous piece's end, and runs of
  /// arc-fitting segments meeting tangentially are merged into one three-point arc while it stays
  /// within tolerance.
  /// </summary>
  internal static PolyCurve ReplaceShortSegmentsWithArcs( PolyCurve polyCurve , double tolerance , double angleTolerance )
  {
    var result = new PolyCurve ( ) ;
    var segments = CurveApproximator.FlattenSegments( polyCurve , false , false , tolerance , angleTolerance ).Explode( ) ;
    // The chain begins at the input's end point, which for a closed input is also its start.
    var currentPoint = polyCurve.PointAtEnd ;
    var index = 0 ;
    // The last segment is left out of the loop and appended afterwards unless a merged arc has
    // already used it. With no segments the loop is skipped and the empty result is returned.
    for ( ; index < segments.Length - 1 ; index++ )
    {
      var segment = segments[ index ] ;

      if ( segment.GetLength() >= tolerance )
      {
        var arc = Arc.Unset;
        ArcCurve mergedArc = null;

        if ( CurveApproximator.TryFitArc(segment, tolerance, out arc) )
        {
          arc = new Arc(currentPoint, arc.MidPoint, arc.EndPoint);
          var previousArc = arc;
          var arcChain = new PolyCurve();
          arcChain.Append(arc);
          var next = index + 1;
          // The chain grows while the next segment also fits an arc whose start tangent matches
          // the previous arc's end tangent. The single arc from currentPoint through the chain's
          // mid-parameter point to its end must also stay within tolerance.
          while(CurveApproximator.TryFitArc(segments[next], tolerance, out arc))
          {
            var tangent = arc.TangentAt(0.0);
            if(tangent.IsParallelTo(previousArc.TangentAt(previousArc.EndAngle), angleTolerance) != 1)
              break;

            arcChain.Append(arc);
            var arcCurve = new ArcCurve(new Arc(currentPoint, arcChain.PointAt(arcChain.Domain.Mid), arcChain.PointAtEnd));

            if(CurveApproximator.MaxDeviation(arcCurve, arcChain, tolerance) >= tolerance)
              break;

            mergedArc = arcCurve;

            if(++next >= segments.Length)
              break;

            previousArc = arc;
          }

          if(mergedArc != null)
          {
            result.Append(mergedArc);
            // The loop's index++ then lands on next, the first unmerged segment. Example: with
            // five segments, merging 1 to 3 leaves next = 4, so segment 4 is handled after the
            // loop. Merging through segment 4 makes next = 5, and the check below returns without
            // appending it again.
            index = next - 1;
            currentPoint = mergedArc.PointAtEnd;
            continue;
          }
        }
        // Reached by non-arc segments and by arcs that merged with nothing; the original segment
        // is kept and only its start is moved.
        segment.SetStartPoint( currentPoint ) ;
        result.Append( segment ) ;
        currentPoint = segment.PointAtEnd ;
      }
    }
    if ( index >= segments.Length )
      return result ;
    var lastSegment = segments[ index ] ;

    lastSegment.SetStartPoint( currentPoint ) ;
    result.Append( lastSegment ) ;
    return result ;
  }
}

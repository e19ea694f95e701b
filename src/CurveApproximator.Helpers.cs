using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using ZenviNia;
using ZenviNia.Geometry;

internal static partial class CurveApproximator
{
  private const int DeviationSamples = 16 ;

  // Largest distance between the two curves, sampled along both.
  internal static double MaxDeviation( Curve a , Curve b , double tolerance )
  {
    return Math.Max( CurveApproximator.OneWayDeviation( a , b ) , CurveApproximator.OneWayDeviation( b , a ) ) ;
  }

  private static double OneWayDeviation( Curve from , Curve to )
  {
    var deviation = 0.0 ;
    for ( var index = 0 ; index <= DeviationSamples ; index++ )
    {
      var point = from.PointAt( from.Domain.Min + from.Domain.Length * index / DeviationSamples ) ;
      double parameter ;
      if ( !to.ClosestPoint( point , out parameter ) )
        return double.MaxValue ;
      deviation = Math.Max( deviation , to.PointAt( parameter ).DistanceTo( point ) ) ;
    }
    return deviation ;
  }

  internal static double ShortLineLength( Curve curve , double tolerance )
  {
    var length = curve.GetLength( ) ;
    return length > 0 ? length : curve.PointAtStart.DistanceTo( curve.PointAtEnd ) ;
  }

  /// <summary>
  /// Appends points of curve from t0 to t1 to target, halving the span until every chord lies
  /// within tolerance of the curve or gets shorter than minimumLength. The point at t0 is taken
  /// to be in target already.
  /// </summary>
  internal static void AppendPolylinePoints( Curve curve , Polyline target , double tolerance , double minimumLength , double angleTolerance , double t0 , double t1 , Point3d start , Point3d end )
  {
    var split = false ;
    if ( t1 - t0 > curve.Domain.Length * 1e-6 && ( start.DistanceTo( end ) > minimumLength || start.DistanceTo( end ) <= tolerance ) )
    {
      for ( var index = 1 ; index < 4 && !split ; index++ )
      {
        var point = curve.PointAt( t0 + ( t1 - t0 ) * index / 4 ) ;
        split = CurveApproximator.SegmentDistance( point , start , end , out _ ) > tolerance ;
      }
    }
    if ( !split )
    {
      target.Add( end ) ;
      return ;
    }
    var midParameter = ( t0 + t1 ) / 2 ;
    var midPoint = curve.PointAt( midParameter ) ;
    CurveApproximator.AppendPolylinePoints( curve , target , tolerance , minimumLength , angleTolerance , t0 , midParameter , start , midPoint ) ;
    CurveApproximator.AppendPolylinePoints( curve , target , tolerance , minimumLength , angleTolerance , midParameter , t1 , midPoint , end ) ;
  }

  internal static bool TryFitArc( Curve curve , double tolerance , out Arc arc )
  {
    return CurveApproximator.TryFitArc( curve , tolerance , tolerance , Math.PI , out arc ) ;
  }

  /// <summary>
  /// Arc through the curve's start, middle and end (a full circle for a closed curve) that stays
  /// within deviationTolerance of the curve and meets its end tangents within angleTolerance.
  /// </summary>
  internal static bool TryFitArc( Curve curve , double deviationTolerance , double tolerance , double angleTolerance , out Arc arc )
  {
    arc = Arc.Unset ;
    if ( curve == null )
      return false ;
    if ( curve.TryGetArc( out arc , deviationTolerance ) )
      return true ;
    var domain = curve.Domain ;
    if ( curve.IsClosed )
    {
      var threePoint = new Arc ( curve.PointAt( domain.Min ) , curve.PointAt( domain.Min + domain.Length / 3 ) , curve.PointAt( domain.Min + domain.Length * 2 / 3 ) ) ;
      arc = new Arc ( new Circle ( threePoint.Plane , threePoint.Radius ) , ggBasic.TWOPI ) ;
    }
    else
      arc = new Arc ( curve.PointAtStart , curve.PointAt( domain.Mid ) , curve.PointAtEnd ) ;
    if ( !( arc.Radius > tolerance ) || double.IsInfinity( arc.Radius ) || arc.Radius > 1e6 * curve.GetLength( ) )
    {
      arc = Arc.Unset ;
      return false ;
    }
    var plane = new Plane ( arc.Center , arc.Plane.XAxis , arc.Plane.YAxis ) ;
    for ( var index = 0 ; index <= DeviationSamples ; index++ )
    {
      var point = curve.PointAt( domain.Min + domain.Length * index / DeviationSamples ) ;
      var onPlane = plane.ClosestPoint( point ) ;
      if ( onPlane.DistanceTo( point ) > deviationTolerance || Math.Abs( onPlane.DistanceTo( arc.Center ) - arc.Radius ) > deviationTolerance )
      {
        arc = Arc.Unset ;
        return false ;
      }
    }
    if ( !curve.IsClosed && ( BasicOpenNurbs.calcAngleBetweenVectors( arc.TangentAt( 0 ) , curve.TangentAtStart ) > angleTolerance || BasicOpenNurbs.calcAngleBetweenVectors( arc.TangentAt( arc.EndAngle ) , curve.TangentAtEnd ) > angleTolerance ) )
    {
      arc = Arc.Unset ;
      return false ;
    }
    return true ;
  }

  // Used where an arc would exceed maxRadius: the curve as lines within tolerance, unless it is
  // itself an arc no larger than maxRadius.
  internal static PolyCurve ApproximateWithinMaxRadius( Curve curve , double tolerance , double maxRadius )
  {
    var result = new PolyCurve ( ) ;
    if ( CurveApproximator.TryFitArc( curve , tolerance , out var arc ) && arc.Radius <= maxRadius )
    {
      result.Append( arc ) ;
      return result ;
    }
    var polyline = new Polyline ( ) ;
    polyline.Add( curve.PointAtStart ) ;
    CurveApproximator.AppendPolylinePoints( curve , polyline , tolerance , 0 , Math.PI , curve.Domain.Min , curve.Domain.Max , curve.PointAtStart , curve.PointAtEnd ) ;
    for ( var index = 0 ; index + 1 < polyline.Count ; index++ )
      result.Append( new Line ( polyline[ index ] , polyline[ index + 1 ] ) ) ;
    return result ;
  }

  // A flat copy of the segments; optionally without segments shorter than tolerance and with
  // consecutive lines in one direction joined.
  internal static PolyCurve FlattenSegments( PolyCurve curve , bool dropShort , bool joinLines , double tolerance , double angleTolerance )
  {
    var copy = curve.DuplicatePolyCurve( ) ;
    copy.RemoveNesting( ) ;
    if ( !dropShort && !joinLines )
      return copy ;
    var result = new PolyCurve ( ) ;
    Curve pending = null ;
    for ( var index = 0 ; index < copy.SegmentCount ; index++ )
    {
      var segment = copy.SegmentCurve( index ) ;
      if ( dropShort && segment.GetLength( ) < tolerance )
        continue ;
      if ( joinLines && pending != null && pending.IsLinear( tolerance ) && segment.IsLinear( tolerance ) && ( pending.PointAtEnd - pending.PointAtStart ).IsParallelTo( segment.PointAtEnd - segment.PointAtStart , angleTolerance ) == 1 )
        pending = new LineCurve ( pending.PointAtStart , segment.PointAtEnd ) ;
      else
      {
        if ( pending != null )
          result.Append( pending ) ;
        pending = segment ;
      }
    }
    if ( pending != null )
      result.Append( pending ) ;
    return result ;
  }

  /// <summary>
  /// Plane of the polyline's points, through its first point with X along its first edge and
  /// the normal following its turning sense. Unset when a point lies more than tolerance off it.
  /// </summary>
  internal static Plane GetPlane( Polyline polyline , double tolerance )
  {
    var points = CurveApproximator.DistinctPoints( polyline , tolerance ) ;
    if ( points.Count < 3 )
      return Plane.Unset ;
    var normal = BasicOpenNurbs.PolygonNormal( points ) ;
    if ( normal.IsZero )
      return Plane.Unset ;
    var plane = new Plane ( points[ 0 ] , points[ 1 ] - points[ 0 ] , Vector3d.CrossProduct( normal , points[ 1 ] - points[ 0 ] ) ) ;
    foreach ( var point in points )
      if ( plane.ClosestPoint( point ).DistanceTo( point ) > tolerance )
        return Plane.Unset ;
    return plane ;
  }

  // Whether point lies inside the closed outline or within tolerance of it.
  internal static bool IsInsideOutline( Polyline closed , Point3d point , double tolerance )
  {
    double position ;
    if ( CurveApproximator.IsOnEdge( closed , point , tolerance , out position ) || closed.Any( x => x.DistanceTo( point ) <= tolerance ) )
      return true ;
    var points = CurveApproximator.DistinctPoints( closed , tolerance ) ;
    if ( points.Count < 3 )
      return false ;
    var plane = CurveApproximator.GetPlane( closed , tolerance ) ;
    if ( !plane.IsValid )
      Plane.FitPlaneToPoints( points , out plane ) ;
    var flat = points.ConvertAll( x => { Point3d q ; plane.RemapToPlaneSpace( x , out q ) ; return q ; } ) ;
    Point3d p ;
    plane.RemapToPlaneSpace( point , out p ) ;
    var inside = false ;
    for ( int i = 0 , j = flat.Count - 1 ; i < flat.Count ; j = i++ )
    {
      if ( ( flat[ i ].Y > p.Y ) != ( flat[ j ].Y > p.Y ) && p.X < ( flat[ j ].X - flat[ i ].X ) * ( p.Y - flat[ i ].Y ) / ( flat[ j ].Y - flat[ i ].Y ) + flat[ i ].X )
        inside = !inside ;
    }
    return inside ;
  }

  // Whether point lies within tolerance of a segment of the polyline away from its corners (a
  // point at a corner gives false); position is the polyline parameter (segment index plus the
  // fraction along it), so its ceiling is the index of the next corner.
  internal static bool IsOnEdge( Polyline polyline , Point3d point , double tolerance , out double position )
  {
    position = double.NaN ;
    var best = double.MaxValue ;
    for ( var index = 0 ; index + 1 < polyline.Count ; index++ )
    {
      double fraction ;
      var distance = CurveApproximator.SegmentDistance( point , polyline[ index ] , polyline[ index + 1 ] , out fraction ) ;
      if ( point.DistanceTo( polyline[ index ] ) <= tolerance || point.DistanceTo( polyline[ index + 1 ] ) <= tolerance )
        return false ;
      if ( distance <= tolerance && distance < best )
      {
        best = distance ;
        position = index + fraction ;
      }
    }
    return !double.IsNaN( position ) ;
  }

  /// <summary>
  /// The curve as a polyline within deviationTolerance. Segments shorter than
  /// shortLineLength / okPossibility are folded into their neighbours, so a larger okPossibility
  /// accepts shorter segments. Null when fewer than two points remain.
  /// </summary>
  internal static Polyline SplitIntoLines( Curve curve , double deviationTolerance , double tolerance , double shortLineLength , int okPossibility , double angleTolerance )
  {
    Polyline polyline ;
    if ( !curve.TryGetPolyline( out polyline ) )
    {
      polyline = new Polyline ( ) ;
      polyline.Add( curve.PointAtStart ) ;
      CurveApproximator.AppendPolylinePoints( curve , polyline , deviationTolerance , tolerance , angleTolerance , curve.Domain.Min , curve.Domain.Max , curve.PointAtStart , curve.PointAtEnd ) ;
    }
    if ( polyline == null || polyline.Count < 2 )
      return null ;
    var minimumLength = shortLineLength / Math.Max( 1 , okPossibility ) ;
    var result = new Polyline ( ) ;
    result.Add( polyline[ 0 ] ) ;
    for ( var index = 1 ; index < polyline.Count - 1 ; index++ )
      if ( result[ result.Count - 1 ].DistanceTo( polyline[ index ] ) >= minimumLength )
        result.Add( polyline[ index ] ) ;
    var last = polyline[ polyline.Count - 1 ] ;
    if ( result.Count > 1 && result[ result.Count - 1 ].DistanceTo( last ) < minimumLength )
      result.RemoveAt( result.Count - 1 ) ;
    result.Add( last ) ;
    return result.Count < 2 ? null : result ;
  }

  // Points along the arc, at least minimumSegments segments and as many as keep each chord
  // within deviationTolerance of the arc.
  internal static Polyline ArcToPolyline( Arc arc , int minimumSegments , double deviationTolerance )
  {
    var plane = arc.Plane ;
    var radius = arc.Radius ;
    var endAngle = CurveApproximator.AngleInPlane( plane , arc.Center , arc.EndPoint ) ;
    var half = endAngle - CurveApproximator.AngleInPlane( plane , arc.Center , arc.MidPoint ) ;
    while ( half <= 1e-12 )
      half += ggBasic.TWOPI ;
    while ( half > Math.PI + 1e-12 )
      half -= ggBasic.TWOPI ;
    var sweep = 2 * half ;
    var step = deviationTolerance < radius ? 2 * Math.Acos( 1 - deviationTolerance / radius ) : Math.PI / 2 ;
    var count = Math.Max( Math.Max( 1 , minimumSegments ) , (int)Math.Ceiling( sweep / step ) ) ;
    var polyline = new Polyline ( ) ;
    for ( var index = 0 ; index <= count ; index++ )
    {
      var angle = endAngle - sweep + sweep * index / count ;
      polyline.Add( arc.Center + plane.XAxis * ( radius * Math.Cos( angle ) ) + plane.YAxis * ( radius * Math.Sin( angle ) ) ) ;
    }
    return polyline ;
  }

  // Drops repeated points and points within tolerance of the line between their neighbours; a
  // closed polyline stays closed.
  internal static Polyline RemoveCollinear( Polyline polyline , double tolerance )
  {
    var closed = polyline.Count > 3 && polyline[ 0 ].DistanceTo( polyline[ polyline.Count - 1 ] ) <= tolerance ;
    var points = CurveApproximator.DistinctPoints( polyline , tolerance ) ;
    var removed = true ;
    while ( removed && points.Count > ( closed ? 3 : 2 ) )
    {
      removed = false ;
      for ( var index = closed ? 0 : 1 ; index < ( closed ? points.Count : points.Count - 1 ) ; index++ )
      {
        var before = points[ ( index + points.Count - 1 ) % points.Count ] ;
        var after = points[ ( index + 1 ) % points.Count ] ;
        if ( CurveApproximator.SegmentDistance( points[ index ] , before , after , out _ ) <= tolerance )
        {
          points.RemoveAt( index ) ;
          removed = true ;
          break ;
        }
      }
    }
    var result = new Polyline ( points ) ;
    if ( closed && points.Count > 0 )
      result.Add( points[ 0 ] ) ;
    return result ;
  }

  // Consecutive points more than tolerance apart, without a closing repeat of the first.
  private static List<Point3d> DistinctPoints( IEnumerable<Point3d> polyline , double tolerance )
  {
    var points = new List<Point3d>();
    foreach ( var point in polyline )
      if ( points.Count == 0 || points[ points.Count - 1 ].DistanceTo( point ) > tolerance )
        points.Add( point ) ;
    while ( points.Count > 1 && points[ 0 ].DistanceTo( points[ points.Count - 1 ] ) <= tolerance )
      points.RemoveAt( points.Count - 1 ) ;
    return points ;
  }

  private static double SegmentDistance( Point3d point , Point3d from , Point3d to , out double fraction )
  {
    var span = to - from ;
    var lengthSquared = BasicOpenNurbs.Dot( span , span ) ;
    fraction = lengthSquared > 0 ? Math.Max( 0 , Math.Min( 1 , BasicOpenNurbs.Dot( point - from , span ) / lengthSquared ) ) : 0 ;
    return ( from + span * fraction ).DistanceTo( point ) ;
  }

  private static double AngleInPlane( Plane plane , Point3d center , Point3d point )
  {
    var direction = point - center ;
    return Math.Atan2( BasicOpenNurbs.Dot( direction , plane.YAxis ) , BasicOpenNurbs.Dot( direction , plane.XAxis ) ) ;
  }
}

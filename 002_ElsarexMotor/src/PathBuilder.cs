/*
 * Records a path as a list of move, line and cubic commands, built by chained calls in which each
 * segment starts at the previous command's point, and turns that list into output. SolidPath
 * replays the commands exactly, Vertices flattens them to points, and DashedSegments splits them
 * into per-segment paths with dash settings. DrawPath gives a hand-drawn look: GetCommandInfo
 * measures each segment's tangents and length, GetDrawCommands uses those to limit per-point
 * jitter and corner rounding, and DrawPath applies seeded random jitter over several passes. Arc
 * does nothing before any command exists, and Close does nothing before a Move.
 */
using static Elsarex.Motor.PerfectDash;

namespace Elsarex.Motor;

using static MathUtils;

public sealed class PathBuilder
{
  public enum CommandKind { Move, Line, Cubic }

  /// <summary>
  /// Per-command overrides for the jitter offset and corner roundness; null falls back to the
  /// DrawOptions value or its stroke-width default.
  /// </summary>
  public readonly record struct CommandOpts(double? Offset = null, double? Roundness = null);

  /// <summary>
  /// Point is the segment's end point; Cp1 and Cp2 are used only by Cubic. IsClose marks the
  /// command that ends a subpath back at its Move point.
  /// </summary>
  public readonly record struct Command(CommandKind Kind, Vec Point, Vec Cp1, Vec Cp2, bool IsClose, CommandOpts Opts);

  readonly List<Command> _commands = [];
  /// <summary>
  /// Index of the latest Move, which Close uses to find where the current subpath began; it stays
  /// null until Move is first called.
  /// </summary>
  int? _lastMoveToIdx;

  public IReadOnlyList<Command> Commands => _commands;

  public PathBuilder Move(Vec p, CommandOpts opts = default)
  {
    _commands.Add(new Command(CommandKind.Move, p, default, default, false, opts));
    _lastMoveToIdx = _commands.Count - 1;
    return this;
  }
  public PathBuilder Line(Vec p, CommandOpts opts = default)
  {
    _commands.Add(new Command(CommandKind.Line, p, default, default, false, opts));
    return this;
  }
  public PathBuilder Cubic(Vec p, Vec cp1, Vec cp2, CommandOpts opts = default)
  {
    _commands.Add(new Command(CommandKind.Cubic, p, cp1, cp2, false, opts));
    return this;
  }
  public PathBuilder Close()
  {
    // Without a prior Move there is no subpath start to return to, so the call is ignored.
    if (_lastMoveToIdx is not int moveIdx || _commands.Count is 0) return this;
    var prev = _commands[^1];
    var start = _commands[moveIdx].Point;
    // If the path already ends at the start point, only a flag is set instead of adding a
    // zero-length line. Calling Close twice therefore adds nothing more, because the closing line
    // it added ends at the start.
    if (Approximately(start.X, prev.Point.X) && Approximately(start.Y, prev.Point.Y))
    {
      _commands[^1] = prev with { IsClose = true };
    }
    else
    {
      // The closing line carries default options, so it takes the DrawOptions offset and
      // roundness.
      _commands.Add(new Command(CommandKind.Line, start, default, default, true, default));
    }
    return this;
  }

  public PathBuilder CircularArc(double radius, bool largeArc, bool sweep, Vec p, CommandOpts opts = default) =>
    Arc(radius, radius, largeArc, sweep, 0, p, opts);

  // Based on:
  // https://www.w3.org/TR/SVG/implnote.html#ArcConversionEndpointToCenter
  // https://www.w3.org/TR/SVG/implnote.html#ArcOutOfRangeParameters
  public PathBuilder Arc(double rx, double ry, bool largeArc, bool sweep, double xAxisRotation, Vec p2, CommandOpts opts = default)
  {
    // Point at parameter angle on an ellipse centred at (cx, cy) with radii rx and ry, rotated by
    // phi.
    static Vec EllipsePoint(double cx, double cy, double rx, double ry, double phi, double angle)
    {
      var sinPhi = Math.Sin(phi);
      var cosPhi = Math.Cos(phi);
      return new Vec (
        cx + rx * Math.Cos (angle) * cosPhi - ry * Math.Sin (angle) * sinPhi,
        cy + rx * Math.Cos (angle) * sinPhi + ry * Math.Sin (angle) * cosPhi,
        1
      );
    }

    // Derivative of EllipsePoint with respect to angle, used as the tangent for the Bézier
    // handles.
    static Vec EllipseDerivative(double rx, double ry, double phi, double angle)
    {
      var sinPhi = Math.Sin(phi);
      var cosPhi = Math.Cos(phi);
      return new Vec(
        -rx * Math.Sin(angle) * cosPhi - ry * Math.Cos(angle) * sinPhi,
        -rx * Math.Sin(angle) * sinPhi + ry * Math.Cos(angle) * cosPhi,
        1
      );
    }

    if (_commands.Count is 0) return this;
    var p1 = _commands[^1].Point;
    // An arc whose end point equals the current point is dropped, and a zero radius becomes a
    // straight line.
    if (p1.X == p2.X && p1.Y == p2.Y) return this;
    if (rx == 0 || ry == 0) return Line(p2, opts);

    double phi = xAxisRotation;
    var sinPhi = Math.Sin(phi);
    var cosPhi = Math.Cos(phi);
    double rx1 = Math.Abs(rx);
    double ry1 = Math.Abs(ry);

    // Step 1 - compute primed coordinates
    var dx2 = (p1.X - p2.X) / 2;
    var dy2 = (p1.Y - p2.Y) / 2;
    // Rotates half the chord by -phi, so the ellipse's axes line up with the coordinate axes.
    var x1p = cosPhi * dx2 + sinPhi * dy2;
    var y1p = -sinPhi * dx2 + cosPhi * dy2;

    // D.6.6 Correction of out-of-range radii
    var rxSquared = rx1 * rx1;
    var rySquared = ry1 * ry1;
    var x1pSquared = x1p * x1p;
    var y1pSquared = y1p * y1p;
    var radiiCheck = x1pSquared / rxSquared + y1pSquared / rySquared;
    // The radii are too small to reach p2, so both are scaled up evenly until they just fit.
    // Example: p1 (0,0), p2 (4,0), radius 1, no rotation gives x1p = -2, radiiCheck = 4 and
    // multiplier 2, so both radii become 2 and the centre lands on the chord midpoint (2,0).
    if (radiiCheck > 1)
    {
      var multiplier = Math.Sqrt(radiiCheck);
      rx1 *= multiplier;
      ry1 *= multiplier;
      rxSquared = rx1 * rx1;
      rySquared = ry1 * ry1;
    }

    // Step 2 - Compute transformed center
    var sqNumerator = rxSquared * rySquared - rxSquared * y1pSquared - rySquared * x1pSquared;
    var sqDenominator = rxSquared * y1pSquared + rySquared * x1pSquared;
    // A zero denominator or a slightly negative rounding result is treated as 0, which puts the
    // centre on the chord midpoint instead of giving NaN from Math.Sqrt.
    var sq = sqDenominator == 0 ? 0 : sqNumerator / sqDenominator;
    if (sq < 0) sq = 0;
    // The flags choose between the two possible centres: when largeArc equals sweep the negative
    // root is taken.
    double sq2 = (largeArc == sweep ? -1 : 1) * Math.Sqrt(sq);
    var cxp = sq2 * rx1 * y1p / ry1;
    var cyp = sq2 * -ry1 * x1p / rx1;

    // Step 3 - Compute center
    var cx = cosPhi * cxp - sinPhi * cyp + (p1.X + p2.X) / 2;
    var cy = sinPhi * cxp + cosPhi * cyp + (p1.Y + p2.Y) / 2;

    // Step 4 - Compute start-/end-angle.
    var ux = (x1p - cxp) / rx1;
    var uy = (y1p - cyp) / ry1;
    var vx = (-x1p - cxp) / rx1;
    var vy = (-y1p - cyp) / ry1;

    var angleStart = Math.Atan2(uy, ux);
    var angleEnd = Math.Atan2(vy, vx);
    // Adjusts the end angle by a full turn so the arc runs clockwise or counter-clockwise as sweep
    // requires, which leaves a span under one full turn.
    if (!sweep && angleEnd > angleStart) angleEnd -= Math.Tau;
    else if (sweep && angleEnd < angleStart) angleEnd += Math.Tau;

    double angleAmount = angleEnd - angleStart;

    // One cubic for every quarter turn, clamped to 1..4. Example: a half turn gives 2 segments of
    // π/2 each.
    var segments = Math.Max(1, Math.Min(4, (int)Math.Ceiling(Math.Abs(angleAmount) / (Math.PI / 2))));
    var step = angleAmount / segments;

    for (int i = 0; i < segments; i++)
    {
      var startAngle = angleStart + i * step;
      var endAngle = angleStart + (i + 1) * step;
      var startPoint = EllipsePoint(cx, cy, rx1, ry1, phi, startAngle);
      var endPoint = EllipsePoint(cx, cy, rx1, ry1, phi, endAngle);
      var startDerivative = EllipseDerivative(rx1, ry1, phi, startAngle);
      var endDerivative = EllipseDerivative(rx1, ry1, phi, endAngle);
      // Standard cubic approximation of an elliptical arc: the handle length factor is
      // 4/3·tan(θ/4), about 0.5523 for a quarter turn θ = π/2.
      var handleMultiplier = 4.0 / 3.0 * Math.Tan((endAngle - startAngle) / 4);
      var controlPoint1 = new Vec(startPoint.X + handleMultiplier * startDerivative.X, startPoint.Y + handleMultiplier * startDerivative.Y, 1);
      var controlPoint2 = new Vec(endPoint.X - handleMultiplier * endDerivative.X, endPoint.Y - handleMultiplier * endDerivative.Y, 1);
      // Per-command options go only on the last piece, which ends at the arc's endpoint, so the
      // joins inside the arc get default offset and roundness.
      Cubic(endPoint, controlPoint1, controlPoint2, i == segments - 1 ? opts : default);
    }
    return this;
  }

  public static PathBuilder LineThroughPoints(IReadOnlyList<Vec> points)
  {
    var b = new PathBuilder();
    // An empty list gives an empty builder; otherwise the path starts with a Move to the first
    // point and a line to each later point.
    if (points.Count is 0) return b;
    b.Move(points[0]);
    for (int i = 1; i < points.Count; i++) b.Line(points[i]);
    return b;
  }

  /// <summary>
  /// Tangent directions at a segment's two ends and its length, used to limit rounding and jitter
  /// near corners.
  /// </summary>
  readonly record struct CommandInfo(Vec TangentStart, Vec TangentEnd, double Length);

  CommandInfo?[] GetCommandInfo()
  {
    // Indexed the same as _commands. The entry for the first command and for each Move stays null,
    // because they have no incoming segment.
    var commandInfo = new CommandInfo?[_commands.Count];
    if (_commands.Count <= 1) return commandInfo;
    for (int i = 1; i < _commands.Count; i++)
    {
      var prevPoint = _commands[i - 1].Point;
      var cmd = _commands[i];
      switch (cmd.Kind)
      {
        case CommandKind.Move:
          continue;
        case CommandKind.Line:
          // A line's start and end tangents are the same vector, taken from the segment's two end
          // points.
          var v = Vec.Sub(prevPoint, cmd.Point).Uni;
          commandInfo[i] = new(v, v, Vec.Dist(prevPoint, cmd.Point));
          break;
        case CommandKind.Cubic:
          // A cubic's start tangent comes from its start point and first control point, and its
          // end tangent from its end point and second control point.
          commandInfo[i] = new(
            Vec.Sub(cmd.Cp1, prevPoint).Uni,
            Vec.Sub(cmd.Cp2, cmd.Point).Uni,
            CubicLength(prevPoint, cmd.Cp1, cmd.Cp2, cmd.Point)
          );
          break;
      }
    }
    return commandInfo;
  }

  /// <summary>
  /// Approximates arc length by summing straight chords between 16 evenly spaced parameter values.
  /// A polyline through curve points is never longer than the curve itself.
  /// </summary>
  static double CubicLength(Vec p0, Vec p1, Vec p2, Vec p3, int samples = 16)
  {
    var length = 0d;
    var prev = p0;
    for (int step = 1; step <= samples; step++)
    {
      var t = step / (double)samples;
      var omt = 1 - t;
      var b0 = omt * omt * omt;
      var b1 = 3 * omt * omt * t;
      var b2 = 3 * omt * t * t;
      var b3 = t * t * t;
      var point = new Vec(
        b0 * p0.X + b1 * p1.X + b2 * p2.X + b3 * p3.X,
        b0 * p0.Y + b1 * p1.Y + b2 * p2.Y + b3 * p3.Y,
        1
      );
      length += Vec.Dist(prev, point);
      prev = point;
    }
    return length;
  }

  public PathData SolidPath()
  {
    var p = new PathData ();
    foreach (var (kind, point, cp1, cp2, isClose, _) in _commands)
    {
      switch (kind)
      {
        case CommandKind.Move:
          p.MoveTo(point);
          break;
        case CommandKind.Line:
          p.LineTo(point);
          break;
        case CommandKind.Cubic:
          p.CubicTo(cp1, cp2, point);
          break;
      }
      // Close follows the flagged command, so the subpath is closed after its last segment has
      // been drawn.
      if (isClose) p.Close();
    }
    return p;
  }

  public List<Vec> Vertices(int curveResolution = 12)
  {
    var vertices = new List<Vec>();
    // The first cubic is interpolated from the origin unless a Move or Line comes before it.
    var currentPosition = new Vec(0, 0, 1);

    foreach (var (kind, point, cp1, cp2, _, _) in _commands)
    {
      switch (kind)
      {
        case CommandKind.Move or CommandKind.Line:
          vertices.Add(point);
          break;

        case CommandKind.Cubic:
          // Starts at j = 1 because the t = 0 point is the previous command's point, which is
          // already in the list.
          for (int j = 1; j <= curveResolution; j++)
          {
            var t = j / (double)curveResolution;
            var mt = 1 - t;

            var cubicVertex = new Vec(
              mt * mt * mt * currentPosition.X +
              3 * mt * mt * t * cp1.X +
              3 * mt * t * t * cp2.X +
              t * t * t * point.X,

              mt * mt * mt * currentPosition.Y +
              3 * mt * mt * t * cp1.Y +
              3 * mt * t * t * cp2.Y +
              t * t * t * point.Y,
              1
            );
            vertices.Add(cubicVertex);
          }
          break;
      }
      // Per-command options and close flags are ignored here; only geometry is flattened.
      currentPosition = point;
    }

    return vertices;
  }

  public sealed record DashedSegment(
    PathData Path, // Segment path in absolute coordinates
    double[] Dashes, // First element is dash size
    double Phase // Dash phase
  );

  public List<DashedSegment> DashedSegments(double strokeWidth, DashStyle style)
  {
    var segments = new List<DashedSegment>();
    Vec? prevPoint = null;

    foreach (var (kind, point, cp1, cp2, _, _) in _commands)
    {
      var start = prevPoint;
      // prevPoint is updated before the skips below, so a Move supplies the start point for the
      // next segment without producing a segment itself.
      prevPoint = point;
      if (start is not Vec v0) continue;
      if (kind is CommandKind.Move) continue;
      var path = new PathData().MoveTo(v0);
      bool isLine = kind is CommandKind.Line;
      double length;
      if (isLine)
      {
        path.LineTo(point);
        length = Vec.Dist(v0, point);
      }
      else
      {
        path.CubicTo(cp1, cp2, point);
        length = CubicLength(v0, cp1, cp2, point);
      }
      // Zero-length segments are dropped, so Props is never called with length 0.
      if (length <= 0) continue;
      var (dashes, phase) = Props(length, strokeWidth, style);
      segments.Add(new DashedSegment(path, dashes, phase));
    }

    return segments;
  }

  /// <summary>
  /// StrokeWidth supplies the defaults: Offset is StrokeWidth/3 and Roundness is 2·StrokeWidth, so
  /// width 6 gives offset 2 and roundness 12. Passes sets how many times DrawPath traces the whole
  /// path.
  /// </summary>
  public readonly record struct DrawOptions(
    double StrokeWidth,
    string RandomSeed,
    double? Offset = null,
    double? Roundness = null,
    int Passes = 2
  );

  /// <summary>
  /// Positionally, TangentToPrev receives this command's end tangent and TangentToNext the
  /// following command's start tangent; DrawPath deconstructs them under the same names.
  /// </summary>
  readonly record struct DrawCommand(Command Command, double OffsetAmount, double RoundnessBefore, double RoundnessAfter, Vec? TangentToPrev, Vec? TangentToNext);

  List<DrawCommand> GetDrawCommands(DrawOptions opts)
  {
    var offset = opts.Offset ?? opts.StrokeWidth / 3;
    var roundness = opts.Roundness ?? opts.StrokeWidth * 2;
    var commandInfo = GetCommandInfo();
    var drawCommands = new List<DrawCommand>();
    int? currentMoveIdx = null;
    var moveToOverrideRoundness = new Dictionary<int, double>();
    for (int i = 0; i < _commands.Count; i++)
    {
      var cmd = _commands[i];
      var offsetAmount = cmd.Opts.Offset ?? offset;
      var thisRoundness = cmd.Opts.Roundness ?? roundness;
      if (cmd.Kind is CommandKind.Move) currentMoveIdx = i;
      int? otherIdx;
      if (cmd.IsClose)
      {
        // A closing command's corner is shared with the first segment of its subpath, the command
        // right after the Move. The result is null if no Move has come before.
        otherIdx = currentMoveIdx + 1;
      }
      else
      {
        otherIdx = i + 1 < _commands.Count && !IsMove(_commands[i + 1]) ? i + 1 : null;
      }
      CommandInfo? otherCommandInfo = null;
      if (otherIdx is int otherIdx2 && otherIdx2 < _commands.Count && !IsMove(_commands[otherIdx2]))
      {
        otherCommandInfo = commandInfo[otherIdx2];
      }
      var thisCommandSupportsRoundness = SupportsRoundness(cmd);
      var otherCommandSupportsRoundness = otherIdx is int otherIdx3 && otherIdx3 < _commands.Count && SupportsRoundness(_commands[otherIdx3]);
      var thisCommandInfo = commandInfo[i];
      var tangentToNext = thisCommandInfo?.TangentEnd;
      var tangentToPrev = otherCommandInfo?.TangentStart;
      double roundnessAfter = 0;
      // Rounding is applied only at corners between two non-cubic commands whose tangents are not
      // close to zero, so corners touching a curve stay sharp.
      if (thisCommandSupportsRoundness && otherCommandSupportsRoundness && tangentToNext is Vec tangentToNext2)
      {
        if (tangentToPrev is Vec tangentToPrev2)
        {
          if (tangentToNext2.Len2 > 0.01 && tangentToPrev2.Len2 > 0.01)
          {
            // The absolute angle between the two tangents is passed to Modulate, with input bounds
            // of a quarter turn and a half turn mapped to thisRoundness and 0.
            roundnessAfter = Modulate(Math.Abs(Vec.AngleBetween(tangentToNext2, tangentToPrev2)), (Math.Tau / 4, +Math.Tau / 2), (thisRoundness, 0));
          }
        }
      }
      // Jitter is capped at a quarter of the shorter neighbouring segment, after the rounding on
      // both sides is taken off. Example: lengths 20 and 40 with rounding 4 give (20 − 8)/4 = 3,
      // so an offset of 2 is kept and 5 would become 3.
      var lengthCompare = Math.Min(thisCommandInfo?.Length ?? double.PositiveInfinity, otherCommandInfo?.Length ?? double.PositiveInfinity) - roundnessAfter * 2;
      var offsetMax = Math.Max(0, lengthCompare / 4);
      var clampedOffset = Clamp(offsetAmount, 0, offsetMax);
      // Each side's rounding is limited to a quarter of that side's segment length, so a short
      // segment cannot be taken over by its corner.
      var roundnessBefore = Min(roundnessAfter, (thisCommandInfo?.Length ?? double.PositiveInfinity) / 4);
      var roundnessAfterActual = Min(roundnessAfter, (otherCommandInfo?.Length ?? double.PositiveInfinity) / 4);
      drawCommands.Add(new DrawCommand(cmd, clampedOffset, roundnessBefore, roundnessAfterActual, tangentToNext, tangentToPrev));
      if (cmd.IsClose && currentMoveIdx is int moveIdx)
      {
        moveToOverrideRoundness[moveIdx] = roundnessAfterActual;
      }
    }
    // The closing corner's rounding is copied onto the Move, so DrawPath starts the subpath at the
    // point where the closing curve ends.
    foreach (var (moveIdx, moveRoundness) in moveToOverrideRoundness)
    {
      if (moveIdx < drawCommands.Count)
      {
        drawCommands[moveIdx] = drawCommands[moveIdx] with { RoundnessAfter = moveRoundness };
      }
    }
    return drawCommands;
  }

  static bool IsMove(Command command) => command.Kind is CommandKind.Move;

  static bool SupportsRoundness(Command command) => command.Kind is not CommandKind.Cubic;

  public PathData DrawPath(DrawOptions opts)
  {
    var path = new PathData();
    var commands = GetDrawCommands(opts);
    if (commands.Count is 0) return path;

    for (int i = 0; i < opts.Passes; i++)
    {
      // Each pass uses its own seed, seed plus pass index formatted without culture, so the same
      // seed gives the same drawing on any locale.
      var rng = MakeRng(opts.RandomSeed + i.ToString(System.Globalization.CultureInfo.InvariantCulture));

      var currentMove = new Vec(0, 0, 1);

      foreach (var (c, offsetAmount, roundnessBefore, roundnessAfter, tangentToPrev, tangentToNext) in commands)
      {
        Vec offsetToCurrent;
        if (c.IsClose)
        {
          // A closing command reuses its Move's offset instead of drawing a new one, so the
          // jittered subpath ends exactly where it began. Only other commands consume random
          // numbers, three each.
          offsetToCurrent = currentMove;
        }
        else
        {
          var ofv = new Vec(rng(), rng(), 1).Uni;
          var ofLen = Math.Sqrt(Math.Abs(rng())) * offsetAmount;
          offsetToCurrent = Vec.Mul(ofv, ofLen);
        }
        if (IsMove(c))
        {
          currentMove = offsetToCurrent;
        }
        var currentPoint = Vec.Add(c.Point, offsetToCurrent);

        // The corner is rounded by stepping back from the jittered point along both tangents by
        // the clamped rounding amounts.
        var goalPoint = (tangentToNext is Vec tangentToNext2 && roundnessAfter > 0) ? Vec.Add(Vec.Mul(tangentToNext2, -roundnessAfter), currentPoint) : currentPoint;
        var startPoint = (tangentToPrev is Vec tangentToPrev2 && roundnessBefore > 0) ? Vec.Add(Vec.Mul(tangentToPrev2, roundnessBefore), currentPoint) : currentPoint;

        // Rounding needs both cut points to be away from the corner; otherwise the segment runs
        // straight to the corner.
        var hasRoundness = !Vec.ApproxEquals(goalPoint, currentPoint) && !Vec.ApproxEquals(startPoint, currentPoint);

        // Step 1 - Create command
        switch (c.Kind)
        {
          case CommandKind.Move:
            // A Move goes to goalPoint, which differs from the corner only when a closing corner's
            // rounding was copied onto it.
            path.MoveTo(goalPoint);
            break;
          case CommandKind.Line:
            if (hasRoundness)
            {
              path.LineTo(startPoint);
              // The corner becomes a quadratic curve whose control point is the jittered corner
              // itself.
              path.QuadTo(currentPoint, goalPoint);
            }
            else
            {
              path.LineTo(goalPoint);
            }
            break;
          case CommandKind.Cubic:
            // Control points get the same offset as the end point, so the cubic's shape moves with
            // it.
            var cp1 = Vec.Add(c.Cp1, offsetToCurrent);
            var cp2 = Vec.Add(c.Cp2, offsetToCurrent);
            if (hasRoundness)
            {
              path.CubicTo(cp1, cp2, currentPoint);
              path.QuadTo(currentPoint, goalPoint);
            }
            else
            {
              path.CubicTo(cp1, cp2, goalPoint);
            }
            break;
        }
      }
    }

    return path;
  }
}

namespace Elsarex.Motor;

/// <summary>Describes which shape a selected arrow endpoint follows.</summary>
public sealed record ArrowBinding
{
  /// <summary>Gets identity of the arrow annotation being edited.</summary>
  public required AnnoShapeId ArrowId { get; init; }

  /// <summary>Gets identity of the shape followed by the selected arrow endpoint.</summary>
  public required AnnoShapeId ToId { get; init; }

  /// <summary>Gets terminal being followed.</summary>
  public required ArrowTerminal Terminal { get; init; }

  /// <summary>Gets normalized anchor within followed shape's bounds.</summary>
  public required Vec NormalizedAnchor { get; init; }

  /// <summary>Gets whether the edited point followed the source precisely.</summary>
  public required bool IsPrecise { get; init; }

  /// <summary>Gets whether the chosen anchor lies on the followed path exactly.</summary>
  public required bool IsExact { get; init; }
}

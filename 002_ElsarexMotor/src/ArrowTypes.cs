/*
 * Value records for an arrow terminal and for the arc data that GetArcInfo returns.
 */
using System.Text.Json.Serialization;

namespace Elsarex.Motor;

public readonly record struct ArrowPoint(Vec Handle, Vec Point, Arrowhead Arrowhead);

public readonly record struct ArcInfo(
	Vec Center,
	double Radius,
	double Size,
	double Length,
	int LargeArcFlag,
	int SweepFlag
);

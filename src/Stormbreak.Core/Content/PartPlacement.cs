/*
 * Pairs a hit shape with its offset as an immutable value.
 */
using Stormbreak.Core.Math;

namespace Stormbreak.Core.Content;

public readonly record struct PartPlacement(Vec2 Offset, HitShape Shape);

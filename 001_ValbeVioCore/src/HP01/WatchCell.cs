/*
 * One display position: its character, plus an optional point and colon.
 */
using System;
using System.Text.Json.Serialization;

namespace ValbeVio.HP01;

public readonly record struct WatchCell(char Char = ' ', bool Point = false, bool Colon = false);

/*
 * Pairs an area label with its read-only list of error entries.
 */
using System.Collections.Generic;
using GarteRio.App.Services;

namespace GarteRio.App.ViewModels;

public sealed record HelpGroup(string Area, IReadOnlyList<ErrorEntry> Entries);

/*
 * Bundles an AlsatroAuthSession and an AlsatroMeDto into one init-only record compared by value.
 */
using GarteRio.App.Models;

namespace GarteRio.App.Services;

public sealed record AuthSessionResult(AlsatroAuthSession Session, AlsatroMeDto Me);

namespace GarteRio.App.Models;

/// <summary>
/// Semantic state for a module card status dot (global proxy, GoodbyeDPI, clients integrations).
/// </summary>
public enum ModuleIndicatorState
{
    /// <summary>Gray — service stopped and/or client integration disabled.</summary>
    Off,

    /// <summary>Amber — honest intermediate state (no VPN session, enablement without a sampled trigger, etc.).</summary>
    Idle,

    /// <summary>Cyan — transition or warming state.</summary>
    Pending,

    /// <summary>Green — healthy / ready / active.</summary>
    Active,

    /// <summary>Red — failure, missing prerequisite that blocks operation, etc.</summary>
    Error
}

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;

namespace TeldaLio.Web.Hubs;

/// <summary>
/// SignalR hub for real-time synchronization across admin users and POS stations.
/// Relays entity updates and edit-lock notices to the other connected clients.
/// </summary>
[Authorize]
public class MelroliaSyncHub : Hub
{
    /// <summary>
    /// Broadcast entity update to all clients except the sender.
    /// </summary>
    public async Task BroadcastEntityUpdate(string entityType, string entityId, string action, string updatedBy)
    {
        await Clients.Others.SendAsync("EntityUpdated", new
        {
            entityType,
            entityId,
            action,
            updatedBy = CallerName(updatedBy),
            timestamp = DateTime.UtcNow
        });
    }

    /// <summary>Notify the other clients that an entity is being edited.</summary>
    public async Task LockEntityForEditing(string entityType, string entityId, string userName)
    {
        await Clients.Others.SendAsync("EntityLocked", new
        {
            entityType,
            entityId,
            userName = CallerName(userName),
            lockedAt = DateTime.UtcNow
        });
    }

    /// <summary>
    /// Prefers the authenticated identity name so clients cannot spoof the sender; the
    /// client-supplied name is used only when the identity has no usable name.
    /// </summary>
    private string CallerName(string supplied)
    {
        var name = Context.User?.Identity?.Name;
        return string.IsNullOrWhiteSpace(name) ? supplied : name;
    }

    /// <summary>Notify the other clients that an entity is no longer being edited.</summary>
    public async Task UnlockEntity(string entityType, string entityId)
    {
        // Only the other clients are told, so the sender must clear its own edit state locally.
        await Clients.Others.SendAsync("EntityUnlocked", new { entityType, entityId });
    }
}

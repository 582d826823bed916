/*
 * Positional record holding a room's code, name, nullable capacity, active flag and nullable
 * RoomID.
 */
namespace TeldaLio.Web.Controllers.School;

public sealed record SaveRoomRequest(
    int? RoomID,
    string RoomCode,
    string RoomName,
    int? Capacity,
    bool IsActive);

using System.Data.Common;
using MySqlConnector;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services;

public sealed partial class InventoryMovementService
{
}

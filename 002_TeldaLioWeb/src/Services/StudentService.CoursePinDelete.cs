using System.Security.Cryptography;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using MySqlConnector;
using TeldaLio.Web.Resources;

namespace TeldaLio.Web.Services;

public sealed partial class StudentService
{
}

/*
 * Plain data classes for a collector user and a collector device, with no table or key attributes.
 * PrivovioDevice has the same properties as EFDevice.
 */
namespace Privovio.Model
{
    /// <summary>
    /// Użytkownik kolektora, jak w EFUser.
    /// </summary>
    public class PrivovioUser
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Symbol { get; set; }
        public string Pass { get; set; }
        public int Status { get; set; }
        public bool IsActive { get; set; }
    }

    /// <summary>
    /// Kolektor, jak w EFDevice.
    /// </summary>
    public class PrivovioDevice
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Info { get; set; }
        public string SN { get; set; }
        public int BehaviorNumber { get; set; }
        public bool UserLoginRequired { get; set; }
    }
}

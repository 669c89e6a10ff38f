/*
 * Entity Framework entity classes, each mapped by its Table attribute to one table of the service
 * database: logs of service events, document transfers, completion history and PlantAppsVelvet
 * readings, plus configuration, devices and restrictions. Each class has an int Id that the
 * database generates as an identity value on insert. The classes hold no logic and only carry
 * column values.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Privovio.Model
{
    /// <summary>
    /// Wiersz głównego logu usługi w bazie serwisu.
    /// </summary>
    [Table("MainLog")]
    public class MainLog
    {
        /// <summary>
        /// Because Id is an identity key, EF leaves it out of the INSERT and reads back the
        /// generated value after SaveChanges, so any Id set before adding a row is not used.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get; set; }
        public DateTime DateStamp { get; set; }
        public int DeviceId { get; set; }
        public int UserId { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Wysłanie lub pobranie dokumentu z programu magazynowego.
    /// </summary>
    [Table("DocumentsLog")]
    public class EFDocumentsLog
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get; set; }
        public bool IsFromWarehouse { get; set; }
        public string Number { get; set; }
        public DateTime DateStamp { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// User and Device here are text columns, unlike the int UserId and DeviceId columns of
        /// MainLog and EFRestriction.
        /// </summary>
        public string User { get; set; }
        public string Device { get; set; }
    }

    /// <summary>
    /// Wpis historii kompletacji dokumentu MainNumber.
    /// </summary>
    [Table("DocumentsCompletionHistory")]
    public class EFDocumentsCompletionHistory
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get; set; }
        public string MainNumber { get; set; }
        public string CompletionNumber { get; set; }
        public string Status { get; set; }
        public string User { get; set; }
        public string Device { get; set; }
        public DateTime DateStamp { get; set; }
    }

    /// <summary>
    /// Ustawienie główne serwisu; Value to TAK lub NIE.
    /// </summary>
    [Table("Configuration")]
    public class EFConfiguration
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get; set; }
        /// <summary>
        /// This Key is an ordinary string column and not the primary key, because the Key attribute
        /// sits on Id. Nothing in this class makes Key values unique.
        /// </summary>
        public string Key { get; set; }
        public string Info { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// Kolektor zarejestrowany w serwisie po numerze seryjnym.
    /// </summary>
    [Table("Device")]
    public class EFDevice
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get; set; }
        public string SN { get; set; }
        public string Name { get; set; }
        public string Info { get; set; }
        public bool UserLoginRequired { get; set; }
        public int BehaviorNumber { get; set; }
    }

    /// <summary>
    /// Restrykcja dla użytkownika lub kolektora; 0 w obu polach to restrykcja domyślna.
    /// </summary>
    [Table("Restriction")]
    public class EFRestriction
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get; set; }
        public string Key { get; set; }
        public string Info { get; set; }
        /// <summary>
        /// DeviceId and UserId are plain int columns. This class declares no foreign-key attribute
        /// or navigation property for them.
        /// </summary>
        public int DeviceId { get; set; }
        public int UserId { get; set; }
    }

    /// <summary>
    /// Wpis historii odczytów PlantAppsVelvet.
    /// </summary>
    [Table("PlantAppsVelvetHistory")]
    public class EFPlantAppsVelvetHistory
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get; set; }
        /// <summary>
        /// DeviceId is text here, not int as in MainLog.
        /// </summary>
        public string DeviceId { get; set; }
        public string DeviceName { get; set; }
        public string EntryCode { get; set; }
        public string TamborCode { get; set; }
        public string Message { get; set; }
        public DateTime DateStamp { get; set; }
    }
}

/*
 * Entity for the User table, with one row per user.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Privovio.Model
{
    [Table("User")]
    public class EFUser
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// The unique Index makes the database reject a second user with the same Symbol, and
        /// StringLength and MaxLength both cap it at 8 characters.
        /// </summary>
        [Index(IsUnique = true)]
        [StringLength(8)]
        [MaxLength(8)]
        public string Symbol { get; set; }
        public string Pass { get; set; }
        public int Status { get; set; }
        public bool IsActive { get; set; }
    }
}

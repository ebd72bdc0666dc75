using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BusXplorer.Archive.Entities
{
    /// <summary>
    /// One captured frame. Order frames by Timestamp, then Sequence. Id is assigned by the database
    /// on insert.
    /// </summary>
    public class MessageEntity
    {
        /// <summary>
        /// Technical Primary Key. Auto-increment.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get; set; }

        /// <summary>
        /// Temps absolu de la trame en ticks
        /// </summary>
        public long Timestamp { get; set; }

        /// <summary>
        /// Ordre de reception en cas de horodatage identique
        /// </summary>
        public long Sequence { get; set; }

        /// <summary>
        /// Direction True = TX, False = RX
        /// </summary>
        public bool IsTransmit { get; set; }

        /// <summary>
        /// The model declares 16 characters, but SQLite does not enforce declared lengths.
        /// </summary>
        [MaxLength(16)]
        public string Protocol { get; set; } = string.Empty;

        /// <summary>
        /// The 16-character limit is declared only; SQLite stores longer values as they are.
        /// </summary>
        [MaxLength(16)]
        public string Channel { get; set; } = string.Empty;

        /// <summary>
        /// Longueur des données utiles
        /// </summary>
        public int DataLength { get; set; }

        /// <summary>
        /// Données brutes complètes (ex: 8 octets CAN)
        /// </summary>
        public byte[] RawData { get; set; }

        #region --- CAN ---

        /// <summary>
        /// Identifiant CAN
        /// </summary>
        public uint? CanId { get; set; }

        /// <summary>
        /// Identifie si la trame est un message distant (RTR)
        /// </summary>
        public bool? CanIsRemote { get; set; }

        /// <summary>
        /// Identifie si la trarme est étendue  
        /// </summary>
        public bool? CanIsExtended { get; set; }

        /// <summary>
        /// CRC de la trame 
        /// </summary>
        public ushort? CanCrc { get; set; }

        /// <summary>
        /// Champ Acknowledge dans le protocole CAN
        /// </summary>
        public byte? CanAck { get; set; }

        #endregion
        /// <summary>
        /// Set in UTC when the object is constructed, not when the frame was captured; Timestamp
        /// holds the frame time.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    }
}

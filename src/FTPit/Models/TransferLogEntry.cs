using System;

namespace FTPit.Models
{
    /// <summary>Una riga del log: sessione (pannello) o file ftpit.log (pagina Log).</summary>
    public class TransferLogEntry
    {
        public DateTime Timestamp { get; set; }
        public string Direction { get; set; } = "";   // livello: INFO, UP, DOWN, DEL, MOVE, ERROR, WARN, DEBUG
        public string Message { get; set; } = "";
    }
}

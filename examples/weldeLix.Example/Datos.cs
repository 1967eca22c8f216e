/*
 * SQLite row classes for the five synchronized types, each keyed by an integer Id and holding the
 * server's LastUpdate; FamiliaId and ClienteId point at the parent rows.
 */
using SQLite;

namespace weldeLix.Example
{
    // The data types the example keeps in step with the server; LastUpdate is the server's
    // modification date (DateTimeTools.ServerDatetimeFormat).

    public class DO_Familia
    {
        /// <summary>
        /// sqlite-net names each table after its class, which is why the example's queries use the
        /// type name, as in SELECT COUNT(*) FROM DO_Familia.
        /// </summary>
        [PrimaryKey]
        public int Id { get; set; }
        public string Nombre { get; set; }
        public string LastUpdate { get; set; }
    }

    public class DO_Producto
    {
        [PrimaryKey]
        public int Id { get; set; }
        public int FamiliaId { get; set; }
        public string Nombre { get; set; }
        public string LastUpdate { get; set; }
    }

    public class DO_Cliente
    {
        [PrimaryKey]
        public int Id { get; set; }
        public string Nombre { get; set; }
        public string LastUpdate { get; set; }
    }

    public class DO_Pedido
    {
        [PrimaryKey]
        public int Id { get; set; }
        public int ClienteId { get; set; }
        public double Total { get; set; }
        public string LastUpdate { get; set; }
    }

    public class DO_Aviso
    {
        [PrimaryKey]
        public int Id { get; set; }
        public string Texto { get; set; }
        public string LastUpdate { get; set; }
    }
}

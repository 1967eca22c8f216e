using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using weldeLix.Models.Requests;
using weldeLix.Services.DatabaseConnection;
using weldeLix.Services.Synchronization;

namespace weldeLix.Example
{
    /// <summary>
    /// Masters: families, then products (with a count phase). Normal sync: clients, then their
    /// orders, and notices, which also sync first as the priority type. WELDELIX_PARALLEL=1 runs
    /// the masters in parallel mode.
    /// </summary>
    public class ExampleSyncConfig : SyncConfig
    {
        public static readonly Type[] Types = { typeof(DO_Familia), typeof(DO_Producto), typeof(DO_Cliente), typeof(DO_Pedido), typeof(DO_Aviso) };

        public override string DatabaseName => "example.db3";

        public override int PageSize => 2;

        public override bool MasterDownloadParallelExecution => Environment.GetEnvironmentVariable("WELDELIX_PARALLEL") == "1";

        public override List<(Type, List<Type>)> GetMasterTypes() => new List<(Type, List<Type>)>
        {
            (typeof(List<DO_Familia>), new List<Type>()),
            (typeof(List<DO_Producto>), new List<Type> { typeof(List<DO_Familia>) })
        };

        public override List<Type> GetMasterWithCountPhase() => new List<Type> { typeof(List<DO_Producto>) };

        public override List<(Type, List<Type>)> GetSyncTypes() => new List<(Type, List<Type>)>
        {
            (typeof(List<DO_Cliente>), new List<Type>()),
            (typeof(List<DO_Pedido>), new List<Type> { typeof(List<DO_Cliente>) }),
            (typeof(List<DO_Aviso>), new List<Type>())
        };

        public override List<(Type, List<Type>)> GetPrioritySyncTypes() => new List<(Type, List<Type>)>
        {
            (typeof(List<DO_Aviso>), new List<Type>())
        };

        /// <summary>
        /// Each type asks only for rows newer than the newest one stored.
        /// </summary>
        public override List<(Type, Func<DataSyncManager.SyncProcess, Task<string>>)> GetQuerySyncDate() =>
            Types.Select(t => (typeof(List<>).MakeGenericType(t), (Func<DataSyncManager.SyncProcess, Task<string>>)(async process =>
                await DatabaseManager.GetQueryResult(DatabaseName, $"SELECT MAX(LastUpdate) FROM {t.Name}") ?? ""))).ToList();

        public override List<(Type, SyncWebRequest)> GetWebRequestMapping() =>
            Types.Select(t => (typeof(List<>).MakeGenericType(t), (SyncWebRequest)new SyncWebRequestSimple())).ToList();
    }
}

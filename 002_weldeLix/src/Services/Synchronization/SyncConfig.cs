using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using weldeLix.Models.Requests;
using weldeLix.Services.WebRequests;

namespace weldeLix.Services.Synchronization
{
    /// <summary>
    /// Describes one app's sync setup. Each tuple pairs a type with a list of types.
    /// </summary>
    public abstract class SyncConfig
    {
        /// Tipo que son únicos en cada dispositiov y no se pueden actualizar con op de sincro.
        /// Son los tipos con comportamiento tipo maestro
        public abstract List<ValueTuple<Type,List<Type>>> GetMasterTypes();

        /// Tipos a sincronizar en operación normal
        public abstract List<ValueTuple<Type,List<Type>>> GetSyncTypes();
        
        /// Tipo que han de sincronizarse antes del resto
        /// si se establecen aui tienen que estar tb en LISTSYNCTYPES
        public abstract List<ValueTuple<Type,List<Type>>> GetPrioritySyncTypes();
        
        /// <summary>
        /// Defaults to an empty list, so no master type gets a count phase unless a subclass
        /// overrides it.
        /// </summary>
        public virtual List<Type> GetMasterWithCountPhase(){return new List<Type>();}
        
        /// Función para obtener la última sincronización del tipo pasado como parámetro
        /// esta última fecha la usará el webrequest pertinente
        public abstract List<ValueTuple<Type,Func<DataSyncManager.SyncProcess,Task<string>>>> GetQuerySyncDate();
        
        /// Peticiones web para cada fase
        public abstract List<ValueTuple<Type, SyncWebRequest>> GetWebRequestMapping();
        
        /// <summary>
        /// Empty by default, to go with the empty GetMasterWithCountPhase.
        /// </summary>
        public virtual List<ValueTuple<Type, SyncWebRequest>> GetWebRequestCountMapping(){return new List<ValueTuple<Type, SyncWebRequest>>();}
        
        /// Nombre de la base de datos a utilizar
        public abstract string DatabaseName { get; }
        
        /// Tamaño de página, para forzar la descarga paginada
        public virtual int PageSize { get; } = -1;

        /// Habilitar descarga en paralelo de objetos maestros
        public virtual bool MasterDownloadParallelExecution { get; } = false;
    }
}

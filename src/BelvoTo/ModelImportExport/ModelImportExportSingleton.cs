using UnityEngine;
using BelvoTo.Utilities;

namespace BelvoTo.ModelImportExport
{
    /// <summary>
    /// The scene's choice of importer and exporter, found by the content loaders on first use.
    /// </summary>
    public class ModelImportExportSingleton : MonoSingleton<ModelImportExportSingleton>
    {
        [SerializeField] private AbstractModelImportExport _importer;
        [SerializeField] private AbstractModelImportExport _exporter;

        public AbstractModelImportExport Importer => _importer;
        public AbstractModelImportExport Exporter => _exporter;
    }
}

/*
 * Opens the modal editors for MongoDB, CSV, Excel, JSON and plain-text datasources on top of the
 * owner window and returns the edited info, or null when the dialog is not confirmed. Each method
 * builds a view model from the datasource passed in, applies the default name only when there is
 * none, shows the window centred on the owner and converts the view model back on success. The
 * MongoDB path also offers connection choices: those saved earlier through this same service
 * object, then those found in the MongoDB datasources of every stored prompt. After a MongoDB save
 * it recomputes the auto-sync flag from the filter query.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using ObdeNix.AIBridge.Configurations;
using ObdeNix.AIBridge.ViewModels;
using ObdeNix.AIBridge.Windows;
using System.Windows;


namespace ObdeNix.AIBridge.Services
{
    public sealed class PromptDatasourceDialogService : IPromptDatasourceDialogService
    {
        private readonly Window _owner;
        /// <summary>
        /// Grows by one entry per confirmed MongoDB dialog and is never trimmed or de-duplicated,
        /// so saving twice offers the same connection twice; it lives only as long as this service
        /// object.
        /// </summary>
        private readonly ObservableCollection<ConnectionStringOptionViewModel> _knownMongoConnectionStrings = new();

        public PromptDatasourceDialogService(Window owner)
        {
            _owner = owner;
        }

        public MongoDbDatasourceInfo ShowMongoDbDatasourceDialog(
            MongoDbDatasourceInfo datasource = null,
            string defaultName = null)
        {
            // The options are rebuilt on every call into a new collection, so changes the dialog
            // makes to its list do not reach the remembered field.
            var viewModel = new MongoDbDatasourceViewModel(LoadMongoConnectionStrings(), datasource);

            // The default name is used only for a new datasource; an edited one keeps its own
            // name, and a blank default is ignored.
            if (datasource == null && !string.IsNullOrWhiteSpace(defaultName))
                viewModel.Name = defaultName;

            var window = new MongoDbDatasourceWindow(viewModel)
            {
                Owner = _owner,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            // ShowDialog returns a nullable bool, so both false and a window closed without a
            // result count as a cancel.
            if (window.ShowDialog() != true)
                return null;

            // Auto sync is decided here on every save and overrides whatever the dialog set.
            MongoDbDatasourceInfo saved = NormalizeMongoAutoSync(viewModel.ToInfo());

            // Remembered under the fixed label "Current prompt" so the next MongoDB dialog from
            // this instance can reuse these credentials.
            _knownMongoConnectionStrings.Add(new ConnectionStringOptionViewModel(
                "Current prompt",
                saved.ConnectionString,
                saved.DatabaseName,
                saved.CollectionName,
                saved.Username,
                saved.Password));

            return saved;
        }

        /// <summary>
        /// Mutates and returns the same object: auto sync is on only when the runtime query service
        /// finds no placeholders in the filter query.
        /// </summary>
        private static MongoDbDatasourceInfo NormalizeMongoAutoSync(MongoDbDatasourceInfo info)
        {
            bool hasRuntimePlaceholders = Runtime.MongoDbRuntimeQueryService.Instance.ContainsRuntimePlaceholders(info.FilterQuery);
            info.EnableAutoSync = !hasRuntimePlaceholders;
            return info;
        }
        /// <summary>
        /// Unlike the MongoDB path, the file-based dialogs get no connection options and their
        /// result is returned without post-processing.
        /// </summary>
        public CsvDatasourceInfo ShowCsvDatasourceDialog(
    CsvDatasourceInfo datasource = null,
    string defaultName = null)
        {
            var viewModel = new CsvDatasourceViewModel(datasource);

            if (datasource == null && !string.IsNullOrWhiteSpace(defaultName))
                viewModel.Name = defaultName;

            var window = new CsvDatasourceWindow(viewModel)
            {
                Owner = _owner,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            if (window.ShowDialog() != true)
                return null;

            return viewModel.ToInfo();
        }

        public ExcelDatasourceInfo ShowExcelDatasourceDialog(
            ExcelDatasourceInfo datasource = null,
            string defaultName = null)
        {
            var viewModel = new ExcelDatasourceViewModel(datasource);

            if (datasource == null && !string.IsNullOrWhiteSpace(defaultName))
                viewModel.Name = defaultName;

            var window = new ExcelDatasourceWindow(viewModel)
            {
                Owner = _owner,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            if (window.ShowDialog() != true)
                return null;

            return viewModel.ToInfo();
        }

        public JsonDatasourceInfo ShowJsonDatasourceDialog(
            JsonDatasourceInfo datasource = null,
            string defaultName = null)
        {
            var viewModel = new JsonDatasourceViewModel(datasource);

            if (datasource == null && !string.IsNullOrWhiteSpace(defaultName))
                viewModel.Name = defaultName;

            var window = new JsonDatasourceWindow(viewModel)
            {
                Owner = _owner,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            if (window.ShowDialog() != true)
                return null;

            return viewModel.ToInfo();
        }

        public TextDatasourceInfo ShowTextDatasourceDialog(
            TextDatasourceInfo datasource = null,
            string defaultName = null)
        {
            var viewModel = new TextDatasourceViewModel(datasource);

            if (datasource == null && !string.IsNullOrWhiteSpace(defaultName))
                viewModel.Name = defaultName;

            var window = new TextDatasourceWindow(viewModel)
            {
                Owner = _owner,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            if (window.ShowDialog() != true)
                return null;

            return viewModel.ToInfo();
        }

        private ObservableCollection<ConnectionStringOptionViewModel> LoadMongoConnectionStrings()
        {
            // Remembered entries come first, followed by prompt entries in stored prompt order.
            var result = new ObservableCollection<ConnectionStringOptionViewModel>(_knownMongoConnectionStrings);

            foreach (PromptInfo prompt in PromptSetting.Instance.Setting.Prompts)
            {
                // The type match is exact and case-sensitive, so only datasources typed exactly
                // "MongoDB" are offered.
                foreach (var datasource in prompt.DataSources.Where(item => item.Type == "MongoDB"))
                {
                    var info = datasource.Settings.ToObject<MongoDbDatasourceInfo>();

                    // Settings that convert to null or carry a blank connection string are skipped
                    // instead of producing empty options.
                    if (info == null || string.IsNullOrWhiteSpace(info.ConnectionString))
                        continue;

                    // Each entry is labelled with its prompt's name, so a prompt with two MongoDB
                    // datasources yields two entries with the same label.
                    result.Add(new ConnectionStringOptionViewModel(
                        prompt.Name,
                        info.ConnectionString,
                        info.DatabaseName,
                        info.CollectionName,
                        info.Username,
                        info.Password));
                }
            }

            return result;
        }

    }
}

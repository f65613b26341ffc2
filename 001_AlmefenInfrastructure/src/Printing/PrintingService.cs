/*
 * Keeps the custom print templates and the default template id in printing.json under the
 * settings directory. The standard templates are built by PrintTemplate.Standards and are never
 * stored, changed or deleted. Changes need the EditSettings permission; custom templates need the
 * PrintingCustomize feature, while a standard template can be made the default without it.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Domain.Enums;
using Almefen.Infrastructure.Security;
using Newtonsoft.Json;

namespace Almefen.Infrastructure.Printing
{
    public sealed class PrintingService : IPrintingService
    {
        readonly string path; readonly ISecurityService security; readonly IFeatureService features; readonly object gate = new object();

        PrintingService(string settingsDirectory, ISecurityService security, IFeatureService features)
        {
            path = Path.Combine(settingsDirectory ?? throw new ArgumentNullException("settingsDirectory"), "printing.json");
            this.security = security; this.features = features;
        }

        public static PrintingService Create(string settingsDirectory, ISecurityService security, IFeatureService features) => new PrintingService(settingsDirectory, security, features);

        public PrintingSettings Load()
        {
            lock (gate) return File.Exists(path) ? JsonConvert.DeserializeObject<PrintingSettings>(File.ReadAllText(path, Encoding.UTF8)) ?? new PrintingSettings() : new PrintingSettings();
        }

        public void Save(PrintTemplate template, bool makeDefault)
        {
            if (template == null) throw new ArgumentNullException("template");
            if (template.IsStandard || string.IsNullOrWhiteSpace(template.Id) || string.IsNullOrWhiteSpace(template.Name) || template.MarginMm < 0 || template.FontSize <= 0)
                throw new ArgumentException("PrintTemplateInvalid");
            Change(settings =>
            {
                FeaturePolicy.Demand(features, Feature.PrintingCustomize);
                settings.Templates.RemoveAll(t => t.Id == template.Id);
                settings.Templates.Add(template);
                if (makeDefault) settings.DefaultId = template.Id;
            });
        }

        public void Delete(string id) => Change(settings =>
        {
            if (settings.Templates.RemoveAll(t => t.Id == id) == 0) throw new ArgumentException("PrintTemplateInvalid");
            if (settings.DefaultId == id) settings.DefaultId = new PrintingSettings().DefaultId;
        });

        public void SetDefault(string id) => Change(settings =>
        {
            if (!PrintTemplate.Standards.Any(t => t.Id == id))
            {
                if (!settings.Templates.Any(t => t.Id == id)) throw new ArgumentException("PrintTemplateInvalid");
                FeaturePolicy.Demand(features, Feature.PrintingCustomize);
            }
            settings.DefaultId = id;
        });

        /// <summary>
        /// A null id means the default template; an id that no longer exists falls back to the
        /// standard A4 template.
        /// </summary>
        public PrintTemplate Resolve(string id)
        {
            var settings = Load();
            id = id ?? settings.DefaultId;
            return PrintTemplate.Standards.Concat(settings.Templates).FirstOrDefault(t => t.Id == id)
                ?? PrintTemplate.Standards.First(t => t.Id == new PrintingSettings().DefaultId);
        }

        /// <summary>Writes a temporary file and swaps it in, so a failed write leaves the old settings.</summary>
        void Change(Action<PrintingSettings> change)
        {
            security?.Demand("EditSettings");
            lock (gate)
            {
                var settings = Load();
                change(settings);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                string temporary = path + ".tmp";
                File.WriteAllText(temporary, JsonConvert.SerializeObject(settings, Formatting.Indented), new UTF8Encoding(false));
                if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Servidores;
using Xunit;

namespace DeOlhoNoImposto_dwl.Tests
{
    // Sobe no processo os stand-ins do SQL Server e da API do IBPT (o PostgreSQL vem de stubs/banco.sh).
    public class ServidoresFixture
    {
        /// <summary>
        /// Runs once per test collection: both listeners bind fixed ports, so starting them twice
        /// in one process would fail.
        /// </summary>
        public ServidoresFixture()
        {
            new ServidorTds().Iniciar();
            new ApiIBPT(Program.TokenIBPT, Application.StartupPath).Iniciar();
        }

        // Pasta nova com o DeOlhoNoImposto.CFG dos stubs; ListaItemDONI é estática e volta vazia.
        public static string PastaNova(string cfgTrocar = "", string cfgPor = "")
        {
            // ListaItemDONI is a private static cache; without this reset, a table loaded by an
            // earlier test would carry over into the next.
            typeof(DeOlhoNoImposto_FromAPI).GetField("ListaItemDONI", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, new Dictionary<string, DeOlhoNoImposto_FromAPI.ItemDONI>());
            // A GUID-named folder per call, so tests never see each other's CFG or table files.
            string pasta = Path.Combine(Path.GetTempPath(), "doni-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(pasta);
            string cfg = File.ReadAllText(Path.Combine(Application.StartupPath, "DeOlhoNoImposto.CFG"));
            // string.Replace throws on an empty search string, hence the check before replacing.
            File.WriteAllText(Path.Combine(pasta, "DeOlhoNoImposto.CFG"), cfgTrocar == "" ? cfg : cfg.Replace(cfgTrocar, cfgPor));
            return pasta;
        }
    }

    [CollectionDefinition("Servidores")]
    public class ServidoresCollection : ICollectionFixture<ServidoresFixture> { }
}

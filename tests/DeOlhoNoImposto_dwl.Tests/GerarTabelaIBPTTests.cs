using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace DeOlhoNoImposto_dwl.Tests
{
    [Collection("Servidores")]
    public class GerarTabelaIBPTTests
    {
        /// <summary>
        /// The end of validity is far in the future and the key is not blank, the two conditions
        /// ItemDONI.Valido is tested on.
        /// </summary>
        private const string LinhaVigente = "22021000;;0;\"Aguas\";1.00;2.00;3.00;4.00;01/01/2026;31/12/2099;AAA;1;IBPT";

        private static string[] TabelaDosStubs()
        {
            // O EX volta da API como número: 01 vira 1.
            return File.ReadAllLines(Path.Combine(Application.StartupPath, "TabelaIBPTaxSP.csv")).Select(l => l.Replace(";01;", ";1;")).ToArray();
        }

        [Fact]
        public void BaixaATabelaDaApi()
        {
            string pasta = ServidoresFixture.PastaNova();
            DeOlhoNoImposto_FromAPI doni = new DeOlhoNoImposto_FromAPI();

            Assert.True(doni.GerarTabelaIBPT(pasta));
            Assert.Equal("SP", doni.UF);
            Assert.Equal(TabelaDosStubs(), File.ReadAllLines(Path.Combine(pasta, "TabelaIBPTaxSP.csv")));
            Assert.True(doni.IsValid());
        }

        [Fact]
        public void TabelaVigente_Permanece()
        {
            string pasta = ServidoresFixture.PastaNova(), tabela = Path.Combine(pasta, "TabelaIBPTaxSP.csv");
            // A header line is written as well, so the code has to skip it and still find this
            // line in force, leaving the file line-for-line unchanged.
            File.WriteAllLines(tabela, new[] { "codigo;ex", LinhaVigente });
            DeOlhoNoImposto_FromAPI doni = new DeOlhoNoImposto_FromAPI();

            Assert.False(doni.GerarTabelaIBPT(pasta));
            Assert.Equal(new[] { "codigo;ex", LinhaVigente }, File.ReadAllLines(tabela));
            Assert.True(doni.IsValid());
        }

        [Fact]
        public void TabelaVencida_BaixaDeNovo()
        {
            string pasta = ServidoresFixture.PastaNova(), tabela = Path.Combine(pasta, "TabelaIBPTaxSP.csv");
            File.WriteAllLines(tabela, new[] { "codigo;ex", LinhaVigente.Replace("31/12/2099", "31/12/2020") });

            Assert.True(new DeOlhoNoImposto_FromAPI().GerarTabelaIBPT(pasta));
            Assert.Equal(TabelaDosStubs(), File.ReadAllLines(tabela));
        }

        [Fact]
        public void OptanteCartaz_NaoGeraNada()
        {
            string pasta = ServidoresFixture.PastaNova("<OptanteCartaz>N<", "<OptanteCartaz>S<");

            Assert.False(new DeOlhoNoImposto_FromAPI().GerarTabelaIBPT(pasta));
            Assert.False(File.Exists(Path.Combine(pasta, "TabelaIBPTaxSP.csv")));
        }

        [Theory]
        [InlineData("TOKEN-STUB-IBPT", "TOKEN-ERRADO")]
        [InlineData(":8091/", ":1/")]
        public void SemRespostaDaApi_NaoGravaTabela(string cfgTrocar, string cfgPor)
        {
            string pasta = ServidoresFixture.PastaNova(cfgTrocar, cfgPor);

            Assert.False(new DeOlhoNoImposto_FromAPI().GerarTabelaIBPT(pasta));
            Assert.False(File.Exists(Path.Combine(pasta, "TabelaIBPTaxSP.csv")));
        }
    }
}

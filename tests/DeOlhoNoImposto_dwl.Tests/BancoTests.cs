using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace DeOlhoNoImposto_dwl.Tests
{
    [Collection("Servidores")]
    public class BancoTests
    {
        [Fact]
        public void TestarConexao_ComParconexEComSenhaErrada()
        {
            WelroRelSQL welroRelSQL = new WelroRelSQL();
            welroRelSQL.LerParconex(Application.StartupPath);
            Assert.True(welroRelSQL.TestarConexão());

            welroRelSQL.Senha = "errada";
            Assert.False(welroRelSQL.TestarConexão());
            // This is the message ServidorTds.Login sends as error 18456 when PostgreSQL refuses
            // the credentials.
            Assert.StartsWith("Login failed for user 'welro'.", welroRelSQL.TestarConexão_MensagemErro);
        }

        [Fact]
        public void ListaNcmProdutos_UmProdutoPorNcm()
        {
            var amostras = new DeOlhoNoImposto_FromAPI().ListaNcmProdutos();

            Assert.Equal(new[] { "04012010/0/3/UN", "19059090/0/5/PC", "21069090/01/4/UN", "22021000/0/2/UN", "85167100/0/7/UN" },
                amostras.Select(a => a.Clas_Fisc + "/" + a.Clas_Fisc_Ex + "/" + a.Id_Merc + "/" + a.Sigla_Unidade));
            Assert.Equal("REFRIGERANTE GUARANA 2L", amostras[3].Descricao);
            Assert.Equal(9.99m, amostras[3].Venda);
        }
    }
}

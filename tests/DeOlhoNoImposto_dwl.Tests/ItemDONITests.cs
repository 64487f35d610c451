/*
 * Checks how ItemDONI parses a line in the IBPT table layout: validity follows the period and the
 * key, and the average tax values come from the line's rates.
 */
using Xunit;
using static DeOlhoNoImposto_dwl.DeOlhoNoImposto_FromAPI;

namespace DeOlhoNoImposto_dwl.Tests
{
    public class ItemDONITests
    {
        [Theory]
        [InlineData("01/01/2026;31/12/2099;7C1A9E", true)]
        [InlineData("01/01/2020;31/12/2020;7C1A9E", false)]
        [InlineData("01/01/2026;31/12/2099; ", false)]
        public void Valido_PelaVigenciaEChave(string vigenciaEChave, bool valido)
        {
            ItemDONI item = new ItemDONI("22021000;;0;\"Aguas\";15.53;21.95;18.00;2.00;" + vigenciaEChave + ";26.1.A;IBPT");

            Assert.Equal(valido, item.Valido);
        }

        [Fact]
        public void ValoresMedios_PelasAliquotasDaLinha()
        {
            ItemDONI item = new ItemDONI("22021000;;0;\"Aguas\";15.53;21.95;18.00;2.00;01/01/2026;31/12/2099;7C1A9E;26.1.A;IBPT");

            Assert.Equal("02202100000", item.ChaveBusca);
            // 33.33 × 15.53% = 5.176, which rounds to 5.18; passing "2" uses the 21.95% column
            // instead: 7.316, which rounds to 7.32.
            Assert.Equal(5.18m, item.ValorMedioFederal(33.33m, "0"));
            Assert.Equal(7.32m, item.ValorMedioFederal(33.33m, "2"));
            Assert.Equal(6.00m, item.ValorMedioEstadual(33.33m));
            Assert.Equal(0.67m, item.ValorMedioMunicipal(33.33m));
            // 11.85 is 5.18 + 6.00 + 0.67, the sum of the rounded parts; applying 35.53% to 33.33
            // in one step would round to 11.84.
            Assert.Equal(11.85m, item.ValorMedioGeral(33.33m, "0"));
        }
    }
}

using ZenneLia.Scrapers;

namespace Tests.InnerRep;

/// <summary>The rules of the Portaria 671 AFD layout the INNER_REP_671 scraper reads</summary>
public class AfdDataParserTests
{
    private const string Punch = "0000000423" + "2030-05-06T07:08:00-0300" + "011144477735" + "1A2B";

    [Fact]
    public void Punch_GivesNsrTypeCpfAndTheLegacyLayout()
    {
        Assert.Equal(42, AfdDataParser.ExtractNsr(Punch));
        Assert.Equal(3, AfdDataParser.ExtractNsrType(Punch));
        Assert.Equal("011144477735", AfdDataParser.ExtractCpf(Punch));
        Assert.Equal("0000000423" + "060520300708" + "011144477735", AfdDataParser.ParseToLegacyData(Punch));
        // The legacy parser reads the converted line as it reads the clock's legacy lines
        Assert.Equal("011144477735", AfdLegacyDataParser.ExtractPis(AfdDataParser.ParseToLegacyData(Punch)));
    }

    [Theory]
    [InlineData("02", "Retorno de energia")]
    [InlineData("06", "Erro de impressão")]
    [InlineData("07", "Evento de equipamento desconhecido. Code: 7")]
    [InlineData("x", "Não foi possível determinar o evento de equipamento.")]
    public void EquipmentEvent_IsDescribedByItsCode(string code, string description)
    {
        Assert.StartsWith(description, AfdDataParser.ParseMachineNsr("0000000436" + "2030-05-06T07:08:00-0300" + code));
    }

}

using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using nfsecomum;
using nfsetipos;
using plugins;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The stand-in municipal server, in-process on a free loopback port.
public class ServidorFixture : IDisposable
{
	public readonly string Url;
	private readonly NfseServer.Servidor servidor;

	public ServidorFixture()
	{
		var livre = new TcpListener(IPAddress.Loopback, 0);
		livre.Start();
		int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
		livre.Stop();
		servidor = new NfseServer.Servidor(porta, "notas.xml");
		servidor.Inicia();
		Url = "http://127.0.0.1:" + porta + "/";
	}

	public void Dispose()
	{
		// Closing the listener makes GetContext throw on the serving thread, and that ends its
		// loop.
		servidor.Para();
	}
}

// The queries over SOAP, through the plug-in as the host calls it.
public class ConsultaTests : IClassFixture<ServidorFixture>
{
	private static readonly XNamespace ns = "http://www.abrasf.org.br/nfse.xsd";
	private readonly IPluginSolucao plugin = new plugin_tiplan203_rtc();
	private readonly string url;

	public ConsultaTests(ServidorFixture servidor)
	{
		url = servidor.Url;
	}

	private static tcIdentificacaoPrestador Prestador(string doc, string im)
	{
		// An 11-digit document is taken as a CPF and any other length as a CNPJ: 98765432100 gives
		// Cpf, 11222333000181 gives Cnpj.
		var tipo = doc.Length == 11 ? ItemChoiceType.Cpf : ItemChoiceType.Cnpj;
		return new tcIdentificacaoPrestador { CpfCnpj = new tcCpfCnpj { Item = doc, ItemElementName = tipo }, InscricaoMunicipal = im };
	}

	private string ConsultaLote(string doc, string im, string protocolo)
	{
		string resposta = null;
		var envio = new BeltaroConsultarLoteRpsEnvio { ConsultarLoteRpsEnvio = new ConsultarLoteRpsEnvio { Prestador = Prestador(doc, im), Protocolo = protocolo } };
		plugin.BeltaroConsultarLoteRps(envio, url, null, ref resposta);
		return resposta;
	}

	private string ConsultaRps(string numero)
	{
		string resposta = null;
		var rps = new tcIdentificacaoRps { Numero = numero, Serie = "A", Tipo = 1 };
		plugin.BeltaroConsultarNfseRps(new BeltaroConsultarNfseRpsEnvio { ConsultarNfseRpsEnvio = new ConsultarNfseRpsEnvio { Prestador = Prestador("11222333000181", "12345"), IdentificacaoRps = rps } }, url, null, ref resposta);
		return resposta;
	}

	private string ConsultaFaixa(string inicial, string final)
	{
		string resposta = null;
		var faixa = new ConsultarNfseFaixaEnvio { Prestador = Prestador("11222333000181", "12345"), Faixa = new ConsultarNfseFaixaEnvioFaixa { NumeroNfseInicial = inicial, NumeroNfseFinal = final }, Pagina = "1" };
		plugin.BeltaroConsultarNfse(new BeltaroConsultarNfseEnvio { ConsultarNfseFaixaEnvio = faixa }, url, null, ref resposta);
		return resposta;
	}

	private static string[] Valores(string xml, string nome)
	{
		// Descendants matches at any depth, so a note's own Numero and its RPS Numero both appear,
		// in document order.
		return XElement.Parse(xml).Descendants(ns + nome).Select(e => e.Value).ToArray();
	}

	[Fact]
	public void ConsultarLoteRps_protocolo_conhecido_e_desconhecido()
	{
		string achou = ConsultaLote("11222333000181", "12345", "7001");
		Assert.Equal("4", Valores(achou, "Situacao")[0]);
		Assert.Equal(new[] { "11", "1" }, Valores(achou, "Numero"));
		Assert.Equal("AB12CD34", Valores(achou, "CodigoVerificacao")[0]);

		string falhou = ConsultaLote("11222333000181", "12345", "9999");
		Assert.Equal("3", Valores(falhou, "Situacao")[0]);
		Assert.Equal("E86", Valores(falhou, "Codigo")[0]);
		Assert.Single(Valores(falhou, "Correcao"));
	}

	[Fact]
	public void ConsultarLoteRps_situacao_2_e_E99()
	{
		var envio = new BeltaroConsultarLoteRpsEnvio { ConsultarLoteRpsEnvio = new ConsultarLoteRpsEnvio { Prestador = Prestador("11222333000181", "12345") } };
		var conversor = new plugin_tiplan203_rtc();
		string emProcesso = conversor.ConverteConsultarLoteRpsRespostaOrig("<ConsultarLoteRpsResposta><ListaMensagemRetorno><MensagemRetorno><Codigo>E10</Codigo><Mensagem>a</Mensagem></MensagemRetorno>"
			+ "<MensagemRetorno><Codigo>E180</Codigo><Mensagem>b</Mensagem></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>", envio);
		Assert.Equal("2", Valores(emProcesso, "Situacao")[0]);
		Assert.Equal(new[] { "E10", "E180" }, Valores(emProcesso, "Codigo"));
		Assert.Empty(Valores(emProcesso, "Correcao"));

		string ilegivel = conversor.ConverteConsultarLoteRpsRespostaOrig("Service Unavailable", envio);
		Assert.Equal("1", Valores(ilegivel, "Situacao")[0]);
		Assert.Equal("E99", Valores(ilegivel, "Codigo")[0]);
	}

	[Fact]
	public void ConsultarLoteRps_gerarNFSe_responde_pelo_rps_do_arquivo_de_controle()
	{
		// The configurador file named after the provider's document turns on gerarNFSe. The
		// controle file named document.protocol holds a pipe-separated line, and its first field,
		// 30, comes back as the RPS number.
		Directory.CreateDirectory("configurador");
		File.WriteAllText("configurador/98765432100.txt", "gerarNFSe=sim\n");
		Directory.CreateDirectory("controle");
		File.WriteAllText("controle/98765432100.555", "30|B|1\n");

		string resposta = ConsultaLote("98765432100", "777", "555");
		Assert.Equal("4", Valores(resposta, "Situacao")[0]);
		Assert.Equal(new[] { "5", "30" }, Valores(resposta, "Numero"));

		File.WriteAllText("controle/98765432100.557", "99|B|1\n");
		string semNota = ConsultaLote("98765432100", "777", "557");
		Assert.Equal("3", Valores(semNota, "Situacao")[0]);
		Assert.Equal("E4", Valores(semNota, "Codigo").Single());

		Assert.Throws<FileNotFoundException>(() => ConsultaLote("98765432100", "777", "556"));
	}

	[Fact]
	public void ConsultarNfseRps_rps_conhecido_e_desconhecido()
	{
		string achou = ConsultaRps("2");
		Assert.Equal("CompNfse", XElement.Parse(achou).Elements().Single().Name.LocalName);
		Assert.Equal(new[] { "12", "2" }, Valores(achou, "Numero"));

		string falhou = ConsultaRps("3");
		Assert.Equal("E4", Valores(falhou, "Codigo").Single());
		Assert.NotEmpty(Valores(falhou, "Mensagem")[0]);
	}

	[Fact]
	public void ConsultarNfse_faixa_com_notas_e_faixa_vazia()
	{
		string achou = ConsultaFaixa("00011", "12");
		Assert.Equal("11", Valores(achou, "Numero")[0]);
		Assert.Single(Valores(achou, "CompNfse"));

		string vazia = ConsultaFaixa("13", "20");
		Assert.Equal("E81", Valores(vazia, "Codigo").Single());
		Assert.Equal("Confira a faixa de números.", Valores(vazia, "Correcao").Single());
	}
}

/*
 * xUnit tests call the plug-in's public conversions directly, with no server. Generic nfsetipos
 * requests are built in code and converted to the provider's types, and provider replies are built
 * from XML text and converted back. Rps and Lote build a lot with only the fields each case
 * varies. Le deserializes a reply body into a provider type, and CompNfse supplies a full note
 * taken from notas.xml in the working directory. AssertNota holds the values that note must keep
 * through every reply type.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using nfsetipos;
using plugins;
using Xunit;
using prov = nfse_tiplan203_rtc;

// The public conversions a host calls.
public class ConversaoTests
{
	private const string NS = "http://www.abrasf.org.br/nfse.xsd";
	private readonly plugin_tiplan203_rtc plugin = new plugin_tiplan203_rtc();

	private static tcCpfCnpj Cnpj(string cnpj)
	{
		return new tcCpfCnpj { Item = cnpj, ItemElementName = ItemChoiceType.Cnpj };
	}

	/// <summary>
	/// A responsavel of 0 leaves ResponsavelRetencao unspecified. ValorServicos 100, ValorIss 2,
	/// CodigoMunicipio 3550308 and CodigoPais 1058 are the same for every RPS built here.
	/// </summary>
	private static tcDeclaracaoPrestacaoServico Rps(string cnpj, string numero, string item, sbyte issRetido, sbyte responsavel, sbyte exigibilidade, string uf)
	{
		return new tcDeclaracaoPrestacaoServico { InfDeclaracaoPrestacaoServico = new tcInfDeclaracaoPrestacaoServico
		{
			Rps = new tcInfRps { IdentificacaoRps = new tcIdentificacaoRps { Numero = numero, Serie = "A", Tipo = 1 }, DataEmissao = new DateTime(2026, 3, 2), Status = 1 },
			Competencia = new DateTime(2026, 3, 2),
			Servico = new tcDadosServico
			{
				Valores = new tcValoresDeclaracaoServico { ValorServicos = 100m, ValorIss = 2m, ValorIssSpecified = true },
				IssRetido = issRetido, ResponsavelRetencao = responsavel, ResponsavelRetencaoSpecified = responsavel != 0,
				ItemListaServico = item, CodigoCnae = 6201501, CodigoCnaeSpecified = true, Discriminacao = "Servico",
				CodigoMunicipio = 3550308, CodigoPais = "1058", ExigibilidadeISS = exigibilidade
			},
			Prestador = new tcIdentificacaoPrestador { CpfCnpj = Cnpj(cnpj), InscricaoMunicipal = "12345" },
			Tomador = new tcDadosTomador { RazaoSocial = "Tomador", Endereco = new tcEndereco { Endereco = "Rua B", Uf = uf, CodigoPais = 1058, Cep = "01001000" } }
		} };
	}

	/// <summary>
	/// Wraps the declarations in lot L1 with number 1. It adds one ComplementoServico per RPS whose
	/// only value is country code 249, the country the conversion uses for ExigibilidadeISS 4.
	/// </summary>
	private static BeltaroEnviarLoteRpsEnvio Lote(string cnpj, params tcDeclaracaoPrestacaoServico[] lista)
	{
		var lote = new tcLoteRps { Id = "L1", NumeroLote = "1", CpfCnpj = Cnpj(cnpj), InscricaoMunicipal = "12345", QuantidadeRps = lista.Length, ListaRps = lista };
		return new BeltaroEnviarLoteRpsEnvio { EnviarLoteRpsEnvio = new EnviarLoteRpsEnvio { LoteRps = lote }, ComplementoServicos = lista.Select(r => new ComplementoServico { Servico = new tcDadosServico { CodigoPais = "249" } }).ToArray() };
	}

	// A provider reply: the content inside the root element named after T.
	private static T Le<T>(string conteudo)
	{
		// The root takes the class name and the ABRASF namespace as its default, so XmlSerializer
		// accepts it when the type's root name matches, and the content falls into that same
		// namespace.
		string xml = "<" + typeof(T).Name + " xmlns=\"" + NS + "\">" + conteudo + "</" + typeof(T).Name + ">";
		return (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader(xml));
	}

	// The richest note of the stand-in server's notes file, as a provider reply carries it.
	private static readonly string CompNfse = XElement.Load("notas.xml").Descendants(XName.Get("CompNfse", NS)).First().ToString();

	[Fact]
	public void EnviarLoteRps_converte_cada_rps()
	{
		var rps1 = Rps("11222333000181", "1", "07.02", 1, 0, 1, "sp");
		rps1.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorPis = 6.5m;
		// The second RPS carries values with no direct provider match: item 99.99, state xx, ISS
		// not retained with responsavel 1, and ExigibilidadeISS 4.
		var envio = Lote("11222333000181", rps1, Rps("11222333000181", "2", "99.99", 2, 1, 4, "xx"));
		envio.ComplementoRps = new[] { new ComplementoRps { IdentificacaoRps = rps1.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps, Campo = "CodigoNBS", Valor = "1.0101.10.00" } };

		var dest = plugin.ConverteEnviarLoteRpsEnvio(envio);

		var d1 = dest.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico;
		var d2 = dest.LoteRps.ListaRps[1].InfDeclaracaoPrestacaoServico;
		// Each declaration Id is RPS_ followed by its RPS number.
		Assert.Equal(new[] { "RPS_1", "RPS_2" }, new[] { d1.Id, d2.Id });
		Assert.Equal(prov.tsItemListaServico.Item0702, d1.Servico.ItemListaServico);
		// Item 99.99 falls back to 01.01 and state xx to DF, while lower-case sp maps to SP.
		Assert.Equal(prov.tsItemListaServico.Item0101, d2.Servico.ItemListaServico);
		Assert.Equal(prov.tsUf.SP, d1.Tomador.Endereco.Uf);
		Assert.Equal(prov.tsUf.DF, d2.Tomador.Endereco.Uf);
		// retained ISS without a responsible party: the taker (1); ISS not retained: none sent
		Assert.True(d1.Servico.ResponsavelRetencaoSpecified);
		Assert.Equal(1, d1.Servico.ResponsavelRetencao);
		Assert.False(d2.Servico.ResponsavelRetencaoSpecified);
		// ExigibilidadeISS 1 gives the incidence municipality; 4 takes the complement's country
		Assert.True(d1.Servico.MunicipioIncidenciaSpecified);
		Assert.Equal(3550308, d1.Servico.MunicipioIncidencia);
		Assert.False(d2.Servico.MunicipioIncidenciaSpecified);
		Assert.Equal("249", d2.Servico.CodigoPais);
		// PIS/COFINS situation 01 is set only where ValorPis is given, here 6.5 on the first RPS.
		Assert.Equal("01", d1.Servico.Valores.SituacaoTributariaPISCOFINS);
		Assert.True(d1.Servico.Valores.SituacaoTributariaPISCOFINSSpecified);
		Assert.False(d2.Servico.Valores.SituacaoTributariaPISCOFINSSpecified);
		// The NBS code reaches only the RPS whose IdentificacaoRps matches the ComplementoRps
		// entry, with its dots removed: 1.0101.10.00 gives 101011000.
		Assert.Equal("101011000", d1.Servico.CodigoNbs);
		Assert.Null(d2.Servico.CodigoNbs);
		Assert.True(d1.Servico.Valores.ValorIssSpecified);

		// Serializing shows the enum members written back as dotted item codes.
		var xml = new StringWriter();
		new XmlSerializer(typeof(prov.EnviarLoteRpsEnvio)).Serialize(xml, dest);
		var lista = XElement.Parse(xml.ToString()).Descendants(XName.Get("ItemListaServico", NS)).Select(e => e.Value);
		Assert.Equal(new[] { "07.02", "01.01" }, lista);
	}

	[Fact]
	public void EnviarLoteRps_configurador_nao_omite_ISS_CNAE_e_pais()
	{
		Directory.CreateDirectory("configurador");
		// enviaCNAE has a space and upper case and still turns its field off.
		File.WriteAllLines("configurador/33444555000166.txt", new[] { "enviaISS=nao", "enviaCNAE= NAO", "enviaCodPais=nao" });

		var d = plugin.ConverteEnviarLoteRpsEnvio(Lote("33444555000166", Rps("33444555000166", "5", "01.01", 2, 0, 1, "RJ"))).LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico;

		// Each of the three switches removes its field: the ISS value, the CNAE, and the country
		// code in both the service and the taker's address.
		Assert.False(d.Servico.Valores.ValorIssSpecified);
		Assert.False(d.Servico.CodigoCnaeSpecified);
		Assert.Null(d.Servico.CodigoPais);
		Assert.Null(d.Tomador.Endereco.CodigoPais);
	}

	/// <summary>
	/// Checks that the note from notas.xml keeps its number, verification code, date, amounts and
	/// addresses. It is called once per reply type, so all three conversions must agree.
	/// </summary>
	private static void AssertNota(tcCompNfse comp)
	{
		var nota = comp.Nfse.InfNfse;
		Assert.Equal("11", nota.Numero);
		Assert.Equal("AB12CD34", nota.CodigoVerificacao);
		Assert.Equal(new DateTime(2026, 1, 15, 10, 30, 0), nota.DataEmissao);
		Assert.Equal(20.00m, nota.ValoresNfse.ValorIss);
		Assert.Equal(928.35m, nota.ValoresNfse.ValorLiquidoNfse);
		Assert.Equal("Rua das Flores", nota.EnderecoPrestadorServico.Endereco);
		Assert.Equal("SP", nota.EnderecoPrestadorServico.Uf);
		Assert.Equal(1058, nota.EnderecoPrestadorServico.CodigoPais);
		var inf = nota.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;
		Assert.Equal("1", inf.Rps.IdentificacaoRps.Numero);
		var v = inf.Servico.Valores;
		Assert.Equal(new[] { 1000.00m, 6.50m, 30.00m, 11.00m, 15.00m, 10.00m, 1.15m, 0.50m, 0.25m },
			new[] { v.ValorServicos, v.ValorPis, v.ValorCofins, v.ValorInss, v.ValorIr, v.ValorCsll, v.OutrasRetencoes, v.DescontoIncondicionado, v.DescontoCondicionado });
		Assert.True(v.ValorPisSpecified && v.ValorCofinsSpecified && v.ValorInssSpecified && v.ValorIrSpecified && v.ValorCsllSpecified && v.OutrasRetencoesSpecified);
		Assert.Equal(0.02m, v.Aliquota);
		// ValorIss in the declaration's values stays unspecified even though the note's own
		// ValoresNfse carries 20.00.
		Assert.False(v.ValorIssSpecified);
		Assert.Equal(1, inf.Servico.ResponsavelRetencao);
		Assert.True(inf.Servico.ResponsavelRetencaoSpecified);
		Assert.Equal("07.02", inf.Servico.ItemListaServico);
		Assert.Equal(ItemChoiceType.Cpf, inf.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName);
		Assert.Equal("RJ", inf.Tomador.Endereco.Uf);
		Assert.Equal("20040002", inf.Tomador.Endereco.Cep);
		Assert.Equal("maria@example.com", inf.Tomador.Contato.Email);
	}

	[Fact]
	public void Respostas_tipadas_convertem_a_nota()
	{
		// The reply types hold the note differently: inside ListaNfse for the lot and range
		// queries, and directly as Item for the RPS query.
		var lote = plugin.ConverteConsultarLoteRpsResposta(Le<prov.ConsultarLoteRpsResposta>("<Situacao>4</Situacao><ListaNfse>" + CompNfse + "</ListaNfse>"));
		Assert.Equal(4, lote.Situacao);
		AssertNota(((ConsultarLoteRpsRespostaListaNfse)lote.Item).CompNfse[0]);

		var rps = plugin.ConverteConsultarNfseRpsResposta(Le<prov.ConsultarNfseRpsResposta>(CompNfse));
		AssertNota((tcCompNfse)rps.Item);

		var faixa = plugin.ConverteConsultarNfseResposta(Le<prov.ConsultarNfseFaixaResposta>("<ListaNfse>" + CompNfse + "</ListaNfse>"));
		AssertNota(((ConsultarNfseFaixaRespostaListaNfse)faixa.Item).CompNfse[0]);
	}

	private const string Mensagens = "<ListaMensagemRetorno><MensagemRetorno><Codigo>E10</Codigo><Mensagem>RPS ja informado.</Mensagem><Correcao>Confira o numero.</Correcao></MensagemRetorno></ListaMensagemRetorno>";

	[Fact]
	public void Respostas_tipadas_convertem_as_mensagens()
	{
		var rps = plugin.ConverteConsultarNfseRpsResposta(Le<prov.ConsultarNfseRpsResposta>(Mensagens));
		// Assert.Single also returns the one message, so its fields can be compared.
		var m = Assert.Single(((ListaMensagemRetorno)rps.Item).MensagemRetorno);
		Assert.Equal(new[] { "E10", "RPS ja informado.", "Confira o numero." }, new[] { m.Codigo, m.Mensagem, m.Correcao });

		var lote = plugin.ConverteConsultarLoteRpsResposta(Le<prov.ConsultarLoteRpsResposta>("<Situacao>3</Situacao><ListaMensagemRetornoLote><MensagemRetorno>"
			+ "<IdentificacaoRps><Numero>7</Numero><Serie>A</Serie><Tipo>1</Tipo></IdentificacaoRps><Codigo>E12</Codigo><Mensagem>Duplicado</Mensagem></MensagemRetorno></ListaMensagemRetornoLote>"));
		var ml = Assert.Single(((ListaMensagemRetornoLote)lote.Item).MensagemRetorno);
		Assert.Equal(new[] { "7", "A", "E12", "Duplicado" }, new[] { ml.IdentificacaoRps.Numero, ml.IdentificacaoRps.Serie, ml.Codigo, ml.Mensagem });
	}

	[Fact]
	public void Cancelamento_converte_pedido_e_resposta()
	{
		var ident = new tcIdentificacaoNfse { Numero = "000123", CpfCnpj = Cnpj("11222333000181"), InscricaoMunicipal = "12345", CodigoMunicipio = 3550308 };
		var pedido = new tcPedidoCancelamento { InfPedidoCancelamento = new tcInfPedidoCancelamento { Id = "C1", IdentificacaoNfse = ident, CodigoCancelamento = 2 } };
		var envio = plugin.ConverteCancelarNfseEnvio(new BeltaroCancelarNfseEnvio { CancelarNfseEnvio = new CancelarNfseEnvio { Pedido = pedido } });
		// The note number loses its leading zeros: 000123 is sent as 123.
		Assert.Equal("123", envio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);
		Assert.Equal(2, envio.Pedido.InfPedidoCancelamento.CodigoCancelamento);

		// The confirmation sits several levels deep, and the test reads its time stamp and the
		// cancelled note's identification back out of it.
		var resposta = plugin.ConverteCancelarNfseResposta(Le<prov.CancelarNfseResposta>("<RetCancelamento><NfseCancelamento versao=\"2.03\"><Confirmacao><Pedido><InfPedidoCancelamento Id=\"C1\">"
			+ "<IdentificacaoNfse><Numero>123</Numero><CpfCnpj><Cnpj>11222333000181</Cnpj></CpfCnpj><InscricaoMunicipal>12345</InscricaoMunicipal><CodigoMunicipio>3550308</CodigoMunicipio></IdentificacaoNfse>"
			+ "<CodigoCancelamento>2</CodigoCancelamento></InfPedidoCancelamento></Pedido><DataHora>2026-03-05T08:15:00</DataHora></Confirmacao></NfseCancelamento></RetCancelamento>"));
		var conf = ((RetCancelamento)resposta.Item).NfseCancelamento[0].Confirmacao;
		Assert.Equal(new DateTime(2026, 3, 5, 8, 15, 0), conf.DataHora);
		Assert.Equal("123", conf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);
		Assert.Equal(3550308, conf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio);
	}

	[Fact]
	public void Cancelamento_mensagens_e_retorno_vazio()
	{
		var erro = plugin.ConverteCancelarNfseResposta(Le<prov.CancelarNfseResposta>(Mensagens));
		Assert.Equal("E10", Assert.Single(((ListaMensagemRetorno)erro.Item).MensagemRetorno).Codigo);

		var vazio = plugin.ConverteCancelarNfseResposta(Le<prov.CancelarNfseResposta>("<RetCancelamento/>"));
		// An empty RetCancelamento gives no Item at all, not an empty confirmation list.
		Assert.Null(vazio.Item);
	}
}

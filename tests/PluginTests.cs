/*
 * xUnit checks of the plug-in's fixed answers: version 1, production and homologation URLs ending
 * in the same path with different letter case, and a synchronous lot send that throws
 * NotImplementedException naming the operation.
 */
using System;
using nfsecomum;
using plugins;
using Xunit;

public class PluginTests
{
	private readonly IPluginSolucao plugin = new plugin_tiplan203_rtc();

	[Fact]
	public void Versao_e_URLs()
	{
		string versao = null, producao = null, homologacao = null;
		plugin.Versao(ref versao);
		plugin.RetornaURLs(ref producao, ref homologacao);
		Assert.Equal("1", versao);
		Assert.EndsWith("/nfse/WSNacional2/nfse.asmx", producao);
		Assert.EndsWith("/nfse/wsnacional2/nfse.asmx", homologacao);
	}

	[Fact]
	public void EnviarLoteRpsSincrono_nao_implementado()
	{
		string resposta = null;
		var e = Assert.Throws<NotImplementedException>(() => plugin.BeltaroEnviarLoteRpsSincrono(new nfsetipos.BeltaroEnviarLoteRpsEnvio(), "http://127.0.0.1/", null, 1, 0, ref resposta));
		Assert.Contains("EnviarLoteRpsSincrono", e.Message);
	}
}

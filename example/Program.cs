// The host's part: creates the plug-in as the integrator does, builds the envelope from the
// arguments and calls one operation, printing resposta (the plug-in's log goes to stderr).
using System;
using nfsetipos;

class Program
{
	static void Main(string[] a)
	{
		nfsecomum.IPluginSolucao plugin = new plugins.plugin_tiplan203_rtc();
		string resposta = null;
		switch (a[0])
		{
			case "Versao":
				string producao = null, homologacao = null;
				plugin.Versao(ref resposta);
				plugin.RetornaURLs(ref producao, ref homologacao);
				resposta += "\n" + producao + "\n" + homologacao;
				break;
			case "EnviarLoteRpsSincrono":
				try { plugin.BeltaroEnviarLoteRpsSincrono(new BeltaroEnviarLoteRpsEnvio(), null, null, 1, 0, ref resposta); }
				catch (NotImplementedException e) { resposta = e.Message; }
				break;
			case "ConsultarLoteRps":
				plugin.BeltaroConsultarLoteRps(new BeltaroConsultarLoteRpsEnvio { ConsultarLoteRpsEnvio = new ConsultarLoteRpsEnvio { Prestador = Prestador(a), Protocolo = a[4] } }, a[1], null, ref resposta);
				break;
			case "ConsultarNfseRps":
				var rps = new tcIdentificacaoRps { Numero = a[4], Serie = a[5], Tipo = sbyte.Parse(a[6]) };
				plugin.BeltaroConsultarNfseRps(new BeltaroConsultarNfseRpsEnvio { ConsultarNfseRpsEnvio = new ConsultarNfseRpsEnvio { Prestador = Prestador(a), IdentificacaoRps = rps } }, a[1], null, ref resposta);
				break;
			case "ConsultarNfse":
				var faixa = new ConsultarNfseFaixaEnvioFaixa { NumeroNfseInicial = a[4], NumeroNfseFinal = a[5] };
				plugin.BeltaroConsultarNfse(new BeltaroConsultarNfseEnvio { ConsultarNfseFaixaEnvio = new ConsultarNfseFaixaEnvio { Prestador = Prestador(a), Faixa = faixa, Pagina = "1" } }, a[1], null, ref resposta);
				break;
		}
		Console.WriteLine(resposta);
	}

	// a[2] is the CNPJ (or an 11-digit CPF), a[3] the municipal registration.
	static tcIdentificacaoPrestador Prestador(string[] a)
	{
		var tipo = a[2].Length == 11 ? ItemChoiceType.Cpf : ItemChoiceType.Cnpj;
		return new tcIdentificacaoPrestador { CpfCnpj = new tcCpfCnpj { Item = a[2], ItemElementName = tipo }, InscricaoMunicipal = a[3] };
	}
}

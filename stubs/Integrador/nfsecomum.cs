// Stand-in: the integrator library's plug-in contract, log, routines and helper functions
// (namespaces nfsecomum and Funcoes), reduced to what the plug-in calls. Not the real host library.
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using nfsetipos;

namespace nfsecomum
{
	// The operations the integrator calls on a plug-in.
	public interface IPluginSolucao
	{
		void Versao(ref string versao);
		void RetornaURLs(ref string producao, ref string homologacao);
		void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta);
		void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
		void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
		void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
	}

	public static class Log
	{
		public static void WriteLine(string linha)
		{
			Console.Error.WriteLine(linha);
		}
	}

	public static class Rotinas
	{
		public static void OperacaoNaoImplementada(string operacao)
		{
			throw new NotImplementedException("Operação não implementada pelo plug-in: " + operacao);
		}
	}
}

namespace Funcoes
{
	public static class FunGenericas
	{
		// The per-CNPJ configurator: configurador/<cnpj>.txt, lines "chave=valor".
		public static string BuscaComplementosConfigurador(string cnpj, string chave)
		{
			string arquivo = Path.Combine("configurador", cnpj + ".txt");
			if (!File.Exists(arquivo)) return "";
			foreach (string linha in File.ReadAllLines(arquivo))
			{
				int igual = linha.IndexOf('=');
				if (igual > 0 && linha.Substring(0, igual).Trim() == chave) return linha.Substring(igual + 1);
			}
			return "";
		}

		public static XmlDocument CriaXmlDocument(string xml)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xml);
			return doc;
		}

		// The value of a field of the batch's RPS complement for one RPS; "" when there is none.
		public static string BuscaCampoComplementoRps(BeltaroEnviarLoteRpsEnvio envio, string campo, string numero, string serie, sbyte tipo)
		{
			if (envio.ComplementoRps == null) return "";
			foreach (ComplementoRps comp in envio.ComplementoRps)
			{
				tcIdentificacaoRps id = comp.IdentificacaoRps;
				if (comp.Campo == campo && id.Numero == numero && id.Serie == serie && id.Tipo == tipo) return comp.Valor ?? "";
			}
			return "";
		}

		// The NFS-e number without leading zeros; a value that is not a number comes back trimmed.
		public static string retornaNumeroNfse(string numero)
		{
			long valor;
			return long.TryParse(numero.Trim(), out valor) ? valor.ToString() : numero.Trim();
		}
	}
}

// Stand-in: the municipal NFS-e web service (ABRASF 2.03, SOAP 1.1), answering ConsultarLoteRps,
// ConsultarNfsePorRps and ConsultarNfsePorFaixa from the notes it loads. Not the real server.
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace NfseServer
{
	public class Servidor
	{
		static readonly XNamespace ns = "http://www.abrasf.org.br/nfse.xsd";
		static readonly XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
		static readonly XNamespace ws = "http://nfse.abrasf.org.br/";
		readonly XElement notas;
		readonly HttpListener listener = new HttpListener();

		// notas: CompNfse elements grouped in Lote elements by their Protocolo attribute.
		public Servidor(int porta, string arquivoNotas)
		{
			notas = XElement.Load(arquivoNotas);
			listener.Prefixes.Add("http://127.0.0.1:" + porta + "/");
		}

		public static void Main(string[] args)
		{
			Servidor servidor = new Servidor(int.Parse(args[0]), args[1]);
			servidor.Inicia();
			Console.WriteLine("NfseServer em http://127.0.0.1:" + args[0] + "/");
			Thread.Sleep(Timeout.Infinite);
		}

		public void Inicia()
		{
			listener.Start();
			new Thread(Atende) { IsBackground = true }.Start();
		}

		public void Para()
		{
			listener.Close();
		}

		void Atende()
		{
			while (true)
			{
				HttpListenerContext ctx;
				try { ctx = listener.GetContext(); }
				catch (Exception) { return; }
				XElement corpo = XElement.Load(ctx.Request.InputStream).Element(soap + "Body").Elements().First();
				string operacao = corpo.Name.LocalName;
				string resposta = Responde(operacao, XElement.Parse((string)corpo.Element("nfseDadosMsg")));
				XElement envelope = new XElement(soap + "Envelope", new XElement(soap + "Body",
					new XElement(ws + (operacao + "Response"), new XElement("outputXML", resposta))));
				byte[] bytes = Encoding.UTF8.GetBytes(envelope.ToString(SaveOptions.DisableFormatting));
				ctx.Response.ContentType = "text/xml; charset=utf-8";
				ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
				ctx.Response.Close();
			}
		}

		// The reply to one request, in the default namespace, without prefixes.
		public string Responde(string operacao, XElement envio)
		{
			var doPrestador = notas.Descendants(ns + "CompNfse").Where(c =>
				XNode.DeepEquals(c.Descendants(ns + "InfDeclaracaoPrestacaoServico").First().Element(ns + "Prestador"), envio.Element(ns + "Prestador"))).ToList();
			XElement resposta;
			if (operacao == "ConsultarLoteRps")
			{
				var lote = doPrestador.Where(c => (string)c.Parent.Attribute("Protocolo") == (string)envio.Element(ns + "Protocolo")).ToList();
				resposta = new XElement(ns + "ConsultarLoteRpsResposta", lote.Count > 0
					? new object[] { new XElement(ns + "Situacao", 4), new XElement(ns + "ListaNfse", lote) }
					: new object[] { new XElement(ns + "Situacao", 1), Mensagem("E86", "Número do protocolo não encontrado para o prestador.", "Informe o protocolo recebido no envio do lote.") });
			}
			else if (operacao == "ConsultarNfsePorRps")
			{
				XElement nota = doPrestador.FirstOrDefault(c => XNode.DeepEquals(c.Descendants(ns + "IdentificacaoRps").First(), envio.Element(ns + "IdentificacaoRps")));
				resposta = new XElement(ns + "ConsultarNfseRpsResposta", nota ?? Mensagem("E4", "RPS não encontrado para o prestador.", "Confira número, série e tipo do RPS."));
			}
			else if (operacao == "ConsultarNfsePorFaixa")
			{
				XElement faixa = envio.Element(ns + "Faixa");
				long inicial = (long)faixa.Element(ns + "NumeroNfseInicial"), final = (long)faixa.Element(ns + "NumeroNfseFinal");
				// The note's own Numero is the first one in the CompNfse.
				var notasFaixa = doPrestador.Where(c => (long)c.Descendants(ns + "Numero").First() is long n && n >= inicial && n <= final).ToList();
				resposta = new XElement(ns + "ConsultarNfseFaixaResposta", notasFaixa.Count > 0
					? new XElement(ns + "ListaNfse", notasFaixa)
					: new XElement(ns + "Erro", new XElement(ns + "ErroID", "E81"), new XElement(ns + "ErroMensagem", "Nenhuma NFS-e na faixa informada."), new XElement(ns + "ErroSolucao", "Confira a faixa de números.")));
			}
			else
			{
				throw new NotSupportedException(operacao);
			}
			return resposta.ToString(SaveOptions.DisableFormatting);
		}

		static XElement Mensagem(string codigo, string mensagem, string correcao)
		{
			return new XElement(ns + "ListaMensagemRetorno", new XElement(ns + "MensagemRetorno",
				new XElement(ns + "Codigo", codigo), new XElement(ns + "Mensagem", mensagem), new XElement(ns + "Correcao", correcao)));
		}
	}
}

/*
 * Translates the generic nfsetipos requests, wrapped in the Beltaro* types, into
 * nfse_tiplan203_rtc schema types, sends them to an NFS-e web service, and turns the replies back
 * into XML strings in the NAMESPACE namespace, all behind nfsecomum.IPluginSolucao. Each query
 * method follows the same path: a Converte*Envio method builds the schema request, XmlSerializer
 * turns it into text, process-wide TLS settings are applied, the certificate is attached for https
 * URLs, the proxy is called, and the raw reply is rebuilt by string concatenation, mostly through
 * MontaCompNfse. Per-CNPJ settings read with BuscaComplementosConfigurador change the behaviour:
 * gerarNFSe sends lot queries through an RPS query keyed by a file under controle, while enviaISS,
 * enviaCNAE, enviaCodPais and Timeout shape the outgoing data and the raw SOAP post in Transmite.
 * The only instance state is the protocolo field, written by the two send-response converters.
 */
using System;
using System.Text;
using System.Net;
using System.Xml;
using System.IO;
using System.Xml.Serialization;
using System.Security.Cryptography.X509Certificates;
using nfsetipos;
using thema = nfsecomum.Rotinas;

namespace plugins
{
	using tsItemListaServico = nfse_tiplan203_rtc.tsItemListaServico;
	using tsUf = nfse_tiplan203_rtc.tsUf;

	/// <summary>
	/// The Converte* methods map field by field between the nfsetipos model and the
	/// nfse_tiplan203_rtc schema types, while the *Orig methods and MontaCompNfse work on raw reply
	/// text with XmlDocument lookups and string concatenation instead of typed replies.
	/// </summary>
	public class plugin_tiplan203_rtc : nfsecomum.IPluginSolucao
	{
		/// <summary>
		/// Passed to the caller by Versao; the longer VERSAO text is only appended to log lines, so
		/// each log entry shows which build handled the call.
		/// </summary>
		private const string VERSAONOVA = "1";
		private const string VERSAO = "v1 28/01/2026";
		/// <summary>
		/// Set as the default xmlns on every hand-built response root in this class, so the rebuilt
		/// replies sit in one namespace whatever namespace the web service itself used.
		/// </summary>
		private const string NAMESPACE = "http://www.abrasf.org.br/nfse.xsd";
		/// <summary>
		/// Transmite sends this inside a CDATA section as nfseCabecMsg; its 2.03 matches the versao
		/// "2.03" that the converters stamp on LoteRps and on returned Nfse objects.
		/// </summary>
		private const string CABECALHO = "<cabecalho versao=\"2.03\"><versaoDados>2.03</versaoDados></cabecalho>";
        /// <summary>
        /// Last protocol seen on this instance: ConverteEnviarLoteRpsResposta stores the Protocolo
        /// item, and ConverteGerarNfseResposta stores the lot number in its place. Concurrent calls
        /// on one instance overwrite each other's value.
        /// </summary>
        string protocolo;

		/// <summary>
		/// Only reports VERSAONOVA through the ref parameter and has no other effect.
		/// </summary>
		public void Versao(ref string versao)
		{
			versao = VERSAONOVA;
		}

		/// <summary>
		/// Both endpoints are returned exactly as written. The query methods below take whatever
		/// url the caller passes and never read these strings themselves.
		/// </summary>
		public void RetornaURLs(ref string producao, ref string homologacao)
		{
			producao = "https://nfse.<MUNICIPIO>.<UF>.gov.br/nfse/WSNacional2/nfse.asmx";
			homologacao = "https://<MUNICIPIO>homologacao.nfe.com.br/nfse/wsnacional2/nfse.asmx";
		}

        /// <summary>
        /// Has the signature of a RemoteCertificateValidationCallback. It logs the subject from
        /// GetName and accepts the server certificate only when the SSL policy check reported no
        /// errors, so a name mismatch or chain problem rejects the connection.
        /// </summary>
        private static bool ValidaCertificado(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
			nfsecomum.Log.WriteLine("Validando certificado: " + certificate.GetName());
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

		/// <summary>
		/// Synchronous lot sending is not done here: after logging, the call goes to
		/// OperacaoNaoImplementada, and this method never assigns resposta.
		/// </summary>
		public void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
		{
			nfsecomum.Log.WriteLine("plugin_tiplan203_rtc BeltaroEnviarLoteRpsSincrono " + VERSAO);
			thema.OperacaoNaoImplementada("EnviarLoteRpsSincrono");
		}

		/// <summary>
		/// Answers a lot query in one of two ways, chosen per provider CNPJ by the gerarNFSe
		/// setting. One rebuilds the answer from an RPS query whose key was saved to disk; the
		/// other forwards the query to the service's ConsultarLoteRps operation.
		/// </summary>
		public void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
		{
			nfsecomum.Log.WriteLine("plugin_tiplan203_rtc BeltaroConsultarLoteRps " + VERSAO);

			// The setting is trimmed and lower-cased, so "Sim" or " SIM " also selects this
			// branch. Any other value, empty included, takes the direct web-service call in the
			// else branch.
			if (Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item, "gerarNFSe").Trim().ToLower().Equals("sim"))
			{
				// The folder is relative to the process's current directory. Creating it does not
				// create the control file, so a missing file makes the StreamReader throw
				// FileNotFoundException, which escapes this method because it happens before the
				// try block.
				if (!Directory.Exists("controle")) Directory.CreateDirectory("controle");
				// The key file name is the provider CPF/CNPJ, a dot and the lot protocol: with
				// Item "111" and Protocolo "42" the file read is controle\111.42.
				string nomeArq = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item + "." + envio.ConsultarLoteRpsEnvio.Protocolo;

				StreamReader sr = new StreamReader("controle\\" + nomeArq);
				string line = "";
				// Only the first line is used. On an empty file ReadLine returns null and the
				// Split below throws NullReferenceException, again outside the try block.
				line = sr.ReadLine();
				sr.Close();
				// The line must hold at least three pipe-separated fields, for number, series and
				// type: "15|A|1" gives Numero "15", Serie "A" and Tipo 1. Fewer fields raise
				// IndexOutOfRangeException, and a type that is not a signed byte makes sbyte.Parse
				// throw.
				string[] valores = line.Split('|');

				BeltaroConsultarNfseRpsEnvio envConsRps = new BeltaroConsultarNfseRpsEnvio();
				envConsRps.ConsultarNfseRpsEnvio = new ConsultarNfseRpsEnvio();
				envConsRps.ConsultarNfseRpsEnvio.IdentificacaoRps = new tcIdentificacaoRps();
				// Environment, credentials and provider are copied from the lot query, so the
				// inner RPS query runs as the same provider, with the url and certificate this
				// method received.
				envConsRps.Ambiente = envio.Ambiente;
				envConsRps.Credenciais = envio.Credenciais;
				envConsRps.ConsultarNfseRpsEnvio.Prestador = envio.ConsultarLoteRpsEnvio.Prestador;
				envConsRps.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero = valores[0].Trim();
				envConsRps.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie = valores[1].Trim();
				envConsRps.ConsultarNfseRpsEnvio.IdentificacaoRps.Tipo = sbyte.Parse(valores[2]);

				// resposta comes back already converted by ConverteConsultarNfseRpsRespostaOrig,
				// so the code below parses that converted XML, not the service's raw reply.
				BeltaroConsultarNfseRps(envConsRps, url, certificado, ref resposta);

				string wsproxy_retorno = resposta;
				wsproxy_retorno.Replace("ConsultarNfseRpsResposta", "ConsultarLoteRpsResposta");
				try
				{
					XmlDocument XmlRetornoArquivo = new XmlDocument();
					XmlNodeList lstNumeroNota = null;
					XmlNodeList mensagemRetornos = null;
					XmlRetornoArquivo.LoadXml(wsproxy_retorno);
					// Any element named Numero, in any namespace, counts as success. The converted
					// RPS reply has Numero only inside its CompNfse, and its error and E99 forms
					// have none, so this check tells the two shapes apart.
					lstNumeroNota = XmlRetornoArquivo.GetElementsByTagName("Numero", "*");

					if (lstNumeroNota != null && lstNumeroNota.Count > 0)
					{
						// MontaCompNfse parses the string again and returns a CompNfse fragment,
						// which is wrapped in ListaNfse with Situacao 4 and an XML declaration.
						string compNfse = MontaCompNfse(wsproxy_retorno, envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item);
						resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarLoteRpsResposta xmlns=\"" + NAMESPACE + "\"><Situacao>4</Situacao><ListaNfse>" + compNfse + "</ListaNfse></ConsultarLoteRpsResposta>";
					}
					else
					{
						// Error path, reported as Situacao 3. It covers both the service's own
						// messages and the E99 text that the inner conversion produces when it
						// fails.
						mensagemRetornos = XmlRetornoArquivo.GetElementsByTagName("MensagemRetorno", "*");
						string mensagemRetorno = "";
						foreach (XmlNode node in mensagemRetornos)
						{
							// Message children are read by position: code first, then message,
							// then the optional correction, empty when the RPS reply has none.
							mensagemRetorno = mensagemRetorno + "<MensagemRetorno><Codigo>" + node.ChildNodes.Item(0).InnerText + "</Codigo><Mensagem>" + node.ChildNodes.Item(1).InnerText + "</Mensagem><Correcao>" + node.ChildNodes.Item(2)?.InnerText + "</Correcao></MensagemRetorno>";
						}
						// Unlike the success branch, this reply is built without an XML
						// declaration.
						resposta = "<ConsultarLoteRpsResposta xmlns=\"" + NAMESPACE + "\"><Situacao>3</Situacao><ListaMensagemRetorno>" + mensagemRetorno + "</ListaMensagemRetorno></ConsultarLoteRpsResposta>";
					}
				}
				catch (Exception e)
				{
					// Any failure while parsing or inside MontaCompNfse's lookups lands here and
					// becomes Situacao 1 with code E99. Correcao receives e.ToString(), so the
					// exception type, message and stack trace all travel inside the reply.
					nfsecomum.Log.WriteLine("Nota com erro 2: catch");
					resposta = "<ConsultarLoteRpsResposta xmlns=\"" + NAMESPACE + "\"><Situacao>1</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin</Mensagem><Correcao>" + e.ToString() + "</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>";
				}
			}
			else
			{
				// Direct path: the lot query is mapped to the schema type and sent to the service
				// unchanged.
				var orig = ConverteConsultarLoteRpsEnvio(envio);

				// Converte para XML para debug, e para usar o serializer dos proxies
				Stream sEnvio = new MemoryStream(512000);
				XmlSerializer esEnvio = new XmlSerializer(typeof(nfse_tiplan203_rtc.ConsultarLoteRpsEnvio));
				esEnvio.Serialize(sEnvio, orig);
				// The MemoryStream starts with 512000 bytes of capacity and grows if needed. After
				// Serialize it is rewound, so Length covers the whole document when it is read
				// back into one buffer.
				sEnvio.Seek(0, SeekOrigin.Begin);
				byte[] bufferEnvio = new byte[sEnvio.Length];
				sEnvio.Read(bufferEnvio, 0, (int)sEnvio.Length);
				string XMLStr = Encoding.UTF8.GetString(bufferEnvio);
				// The Replace adds encoding="UTF-8" only when the declaration is exactly this
				// text. Any other declaration is left unchanged.
				XMLStr = XMLStr.Replace("<?xml version=\"1.0\"?>", "<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
				nfsecomum.Log.WriteLine("ENVIO convertido\r\n" + XMLStr);

				XmlDocument doc = Funcoes.FunGenericas.CriaXmlDocument(XMLStr);

				proxy_tiplan203_rtc.NfseWSService wsproxy = new proxy_tiplan203_rtc.NfseWSService();
				wsproxy.Url = url;
				// Both ServicePointManager settings are process-wide. Once this runs, every later
				// HttpWebRequest in the process skips the Expect: 100-continue handshake and
				// negotiates TLS 1.2 only.
				System.Net.ServicePointManager.Expect100Continue = false;
				System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
				// The client certificate is attached only for https URLs. This check is
				// case-sensitive, so a url starting "HTTPS" sends no certificate, whereas
				// Transmite lower-cases the url first.
				if (url.StartsWith("https"))
				{
					wsproxy.ClientCertificates.Add(certificado);
				}

				// The serialized XML is the second argument, and the reply comes back as a string.
				// It is logged raw before ConverteConsultarLoteRpsRespostaOrig rewrites it, so the
				// log keeps the service's original text.
				resposta = wsproxy.ConsultarLoteRps(null, XMLStr);
				nfsecomum.Log.WriteLine("RESPOSTA\r\n" + resposta);

				// Converte a resposta
				resposta = ConverteConsultarLoteRpsRespostaOrig(resposta, envio);
				nfsecomum.Log.WriteLine("RESPOSTA convertida\r\n" + resposta);
			}
		}

		/// <summary>
		/// Queries one NFS-e by RPS number, series and type. Besides direct calls,
		/// BeltaroConsultarLoteRps calls it for the gerarNFSe path, so the converted shape produced
		/// here is what that method parses afterwards.
		/// </summary>
		public void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
		{
			nfsecomum.Log.WriteLine("plugin_tiplan203_rtc BeltaroConsultarNfseRps " + VERSAO);

			// Only the provider and the RPS identification are carried over; no configuration
			// lookup is made for this request.
			var orig = ConverteConsultarNfseRpsEnvio(envio);

			// Converte para XML para debug, e para usar o serializer dos proxies
			Stream sEnvio = new MemoryStream(512000);
			XmlSerializer esEnvio = new XmlSerializer(typeof(nfse_tiplan203_rtc.ConsultarNfseRpsEnvio));
			esEnvio.Serialize(sEnvio, orig);
			sEnvio.Seek(0, SeekOrigin.Begin);
			byte[] bufferEnvio = new byte[sEnvio.Length];
			sEnvio.Read(bufferEnvio, 0, (int)sEnvio.Length);
			string XMLStr = Encoding.UTF8.GetString(bufferEnvio);
			XMLStr = XMLStr.Replace("<?xml version=\"1.0\"?>", "<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
			nfsecomum.Log.WriteLine("ENVIO convertido\r\n" + XMLStr);

			XmlDocument doc = Funcoes.FunGenericas.CriaXmlDocument(XMLStr);

			proxy_tiplan203_rtc.NfseWSService wsproxy = new proxy_tiplan203_rtc.NfseWSService();
			wsproxy.Url = url;
			System.Net.ServicePointManager.Expect100Continue = false;
			System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
			if (url.StartsWith("https"))
			{
				wsproxy.ClientCertificates.Add(certificado);
			}

			// The transport steps are the same as in the lot query, but the call goes to
			// ConsultarNfsePorRps.
			resposta = wsproxy.ConsultarNfsePorRps(null, XMLStr);
			nfsecomum.Log.WriteLine("RESPOSTA\r\n" + resposta);

			// Converte a resposta
			resposta = ConverteConsultarNfseRpsRespostaOrig(resposta, envio);
			nfsecomum.Log.WriteLine("RESPOSTA convertida\r\n" + resposta);
		}

		/// <summary>
		/// Queries NFS-e by a number range. The request is mapped to ConsultarNfseFaixaEnvio and
		/// sent through ConsultarNfsePorFaixa. The reply is rebuilt here rather than in an *Orig
		/// method, with three outcomes: notes found, Erro elements, or MensagemRetorno elements.
		/// </summary>
		public void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
		{
			nfsecomum.Log.WriteLine("plugin_tiplan203_rtc BeltaroConsultarNfse " + VERSAO);

			//Converte o formato para o proxy do plugin
			var orig = ConverteConsultarNfseEnvio(envio);

			//Converte o informado para string
			// Converte para XML para debug, e para usar o serializer dos proxies
			Stream sEnvio = new MemoryStream(512000);
			// The serializer type must match the range request type that
			// ConverteConsultarNfseEnvio returns, or Serialize throws InvalidOperationException.
			XmlSerializer esEnvio = new XmlSerializer(typeof(nfse_tiplan203_rtc.ConsultarNfseFaixaEnvio));
			esEnvio.Serialize(sEnvio, orig);
			sEnvio.Seek(0, SeekOrigin.Begin);
			byte[] bufferEnvio = new byte[sEnvio.Length];
			sEnvio.Read(bufferEnvio, 0, (int)sEnvio.Length);
			string XMLStr = Encoding.UTF8.GetString(bufferEnvio);
			XMLStr = XMLStr.Replace("<?xml version=\"1.0\"?>", "<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
			nfsecomum.Log.WriteLine("ENVIO convertido\r\n" + XMLStr);

			XmlDocument doc = Funcoes.FunGenericas.CriaXmlDocument(XMLStr);

			proxy_tiplan203_rtc.NfseWSService wsproxy = new proxy_tiplan203_rtc.NfseWSService();
			wsproxy.Url = url;
			System.Net.ServicePointManager.Expect100Continue = false;
			System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
			if (url.StartsWith("https"))
			{
				wsproxy.ClientCertificates.Add(certificado);
			}

			//Chama a ws que retorna string
			resposta = wsproxy.ConsultarNfsePorFaixa(null, XMLStr);
			nfsecomum.Log.WriteLine("RESPOSTA\r\n" + resposta);

			// The reply is parsed so its shape can be checked, and this document replaces the one
			// built from the request.
			doc = Funcoes.FunGenericas.CriaXmlDocument(resposta);
			XmlNodeList compNfse_nodes = doc.GetElementsByTagName("CompNfse", "*");

			// Any CompNfse counts as success. MontaCompNfse reads only the first Numero,
			// CodigoVerificacao, DataEmissao and IdentificacaoRps it finds, so a range that
			// returns several notes is answered with one CompNfse.
			if (compNfse_nodes != null && compNfse_nodes.Count > 0)
			{
				string compNfse = MontaCompNfse(resposta, envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item);
				resposta = "<ConsultarNfseFaixaResposta xmlns=\"" + NAMESPACE + "\"><ListaNfse>" + compNfse + "</ListaNfse></ConsultarNfseFaixaResposta>";
			}
            else
            {
                string mensagemRetorno = "";

                // Two error shapes are recognised. When Erro elements exist they take precedence,
                // even if MensagemRetorno elements are also present.
                XmlNodeList respostaMessage = doc.GetElementsByTagName("MensagemRetorno", "*");
                XmlNodeList Erromessage = doc.GetElementsByTagName("Erro", "*");

                if (Erromessage != null && Erromessage.Count > 0)//Tipo de retorno para: Erro
                {
                    XmlNodeList messagem = doc.GetElementsByTagName("Erro", "*");
                    nfsecomum.Log.WriteLine("Erro:" + messagem.Count + "|" + messagem[0].InnerText);
                    if (messagem != null && messagem.Count > 0)
                    {
                        for (int i = 0; i < messagem.Count; i++)
                        {
                            XmlNode msg = messagem[i];
                            nfsecomum.Log.WriteLine("Erro:" + msg.InnerText);

                            string codigo = "";
                            string mensagem = "";
                            string correcao = "";

                            foreach (XmlNode erro in msg.ChildNodes)
                            {
                                // Children are matched by local name, so prefix and order do not
                                // matter. An absent ErroID, ErroMensagem or ErroSolucao leaves its
                                // field empty.
                                if (erro.LocalName.Equals("ErroID")) codigo = erro.InnerText;
                                else if (erro.LocalName.Equals("ErroMensagem")) mensagem = erro.InnerText;
                                else if (erro.LocalName.Equals("ErroSolucao")) correcao = erro.InnerText;
                            }
                            // Only the code is trimmed; the message and correction text are copied
                            // as received.
                            mensagemRetorno += "<MensagemRetorno><Codigo>" + codigo.Trim() + "</Codigo><Mensagem>" + mensagem + "</Mensagem><Correcao>" + correcao + "</Correcao></MensagemRetorno>";
                        }
                    }
                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarNfseFaixaResposta xmlns=\"" + NAMESPACE + "\"><ListaMensagemRetorno>" + mensagemRetorno + "</ListaMensagemRetorno></ConsultarNfseFaixaResposta>";
                }
                else if (respostaMessage != null && respostaMessage.Count > 0)//Tipo de retorno para: MensagemRetorno
                {
                    XmlNodeList messagem = doc.GetElementsByTagName("MensagemRetorno", "*");
                    nfsecomum.Log.WriteLine("MensagemRetorno:" + messagem.Count + "|" + messagem[0].InnerText);
                    if (messagem != null && messagem.Count > 0)
                    {
                        for (int i = 0; i < messagem.Count; i++)
                        {
                            XmlNode msg = messagem[i];
                            nfsecomum.Log.WriteLine("erro:" + msg.InnerText);

                            string codigo = "";
                            string mensagem = "";

                            // Only Codigo and Mensagem are read here. Any Correcao from the
                            // service is replaced by the fixed text below.
                            foreach (XmlNode erro in msg.ChildNodes)
                            {
                                if (erro.LocalName.Equals("Codigo")) codigo = erro.InnerText;
                                else if (erro.LocalName.Equals("Mensagem")) mensagem = erro.InnerText;
                            }
                            mensagemRetorno += "<MensagemRetorno><Codigo>" + codigo.Trim() + "</Codigo><Mensagem>" + mensagem + "</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno>";
                        }
                    }
                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarNfseFaixaResposta xmlns=\"" + NAMESPACE + "\"><ListaMensagemRetorno>" + mensagemRetorno + "</ListaMensagemRetorno></ConsultarNfseFaixaResposta>";
                }

                // If the reply has no CompNfse, Erro or MensagemRetorno, neither branch runs, and
                // resposta still holds the raw service reply, which is what gets logged and
                // returned.
                nfsecomum.Log.WriteLine("RESPOSTA convertida\r\n" + resposta);
            }
		}

        /// <summary>
        /// Posts a hand-built SOAP 1.1 envelope with HttpWebRequest instead of going through the
        /// proxy. It returns the response body as text, envelope included, so the caller must
        /// unwrap it. The cnpj only selects the Timeout setting.
        /// </summary>
        private string Transmite(string url, X509Certificate2 certificado, string operacao, string soapaction, string xml, string cnpj)
        {
            System.Net.ServicePointManager.Expect100Continue = false;
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            HttpWebRequest httpWebRequest = (HttpWebRequest)HttpWebRequest.Create(url);
            // Unlike the proxy-based methods, this scheme check lower-cases the url, so an
            // upper-case HTTPS url also gets the client certificate.
            if (url.ToLower().StartsWith("https"))
            {
                httpWebRequest.ClientCertificates.Add(certificado);
            }
            httpWebRequest.Method = "POST";
            httpWebRequest.ContentType = "text/xml;charset=UTF-8";
            // The SOAPAction header is the namespace used on the operation element plus
            // soapaction, so soapaction must be the bare action name.
            string aux = "http://nfse.abrasf.org.br/" + soapaction;
            httpWebRequest.Headers.Add("SOAPAction", aux);

            string soap = "";
            // The header and payload are embedded as CDATA, so xml travels unescaped and must not
            // contain the sequence ]]>, which would end the section early. nfseCabecMsg and
            // nfseDadosMsg reset xmlns to empty, which keeps them out of the operation's
            // namespace.
            soap = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soapenv:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\"><soapenv:Header/><soapenv:Body><" + operacao + " xmlns=\"http://nfse.abrasf.org.br/\"><nfseCabecMsg xmlns=\"\"><![CDATA[" + CABECALHO + "]]></nfseCabecMsg><nfseDadosMsg xmlns=\"\"><![CDATA["+ xml + "]]></nfseDadosMsg></" + operacao + "></soapenv:Body></soapenv:Envelope>";

			nfsecomum.Log.WriteLine("URL DO SOAP: " + url);
			nfsecomum.Log.WriteLine("soap: \n" + soap);

			// Timeout is read in seconds and used only when it is above 100. HttpWebRequest's
			// default is 100000 ms, so "180" becomes 180000 ms, while "60", an empty value or text
			// that TryParse rejects keeps the default.
			string sTimeout = Funcoes.FunGenericas.BuscaComplementosConfigurador(cnpj, "Timeout").Trim();
			int iTimeout = 0;
			int.TryParse(sTimeout, out iTimeout);
			if (iTimeout > 100)
			{
				var timeoutOrig = httpWebRequest.Timeout;
				httpWebRequest.Timeout = iTimeout * 1000;
				nfsecomum.Log.WriteLine($"Timeout alterado de {timeoutOrig} para: {httpWebRequest.Timeout}");
			}

			// The new UTF8Encoding writes no byte-order mark. ContentLength is the byte count, not
			// the character count, so accented text is measured correctly.
			UTF8Encoding encoding = new UTF8Encoding();
            Byte[] bytes = encoding.GetBytes(soap);
            httpWebRequest.ContentLength = bytes.Length;
            Stream requestStream = httpWebRequest.GetRequestStream();
            requestStream.Write(bytes, 0, bytes.Length);
            requestStream.Close();

            // GetResponse throws WebException for HTTP error statuses, and SOAP 1.1 returns faults
            // with status 500. Nothing here catches it, so the caller receives the exception
            // rather than the fault text.
            WebResponse webResponse = httpWebRequest.GetResponse();
            StreamReader responseStream = new StreamReader(webResponse.GetResponseStream());
            string retorno = responseStream.ReadToEnd();
            responseStream.Close();

            return retorno;
        }

		/// <summary>
		/// Maps a whole lot to the 2.03 schema, one declaration per RPS. The per-CNPJ settings are
		/// looked up by the lot's CpfCnpj inside the loop, once for each RPS.
		/// </summary>
		public nfse_tiplan203_rtc.EnviarLoteRpsEnvio ConverteEnviarLoteRpsEnvio(BeltaroEnviarLoteRpsEnvio orig)
		{
			nfse_tiplan203_rtc.EnviarLoteRpsEnvio dest = new nfse_tiplan203_rtc.EnviarLoteRpsEnvio();

            dest.LoteRps = new nfse_tiplan203_rtc.tcLoteRps();
            dest.LoteRps.Id = orig.EnviarLoteRpsEnvio.LoteRps.Id;
            dest.LoteRps.versao = "2.03";
            dest.LoteRps.NumeroLote = orig.EnviarLoteRpsEnvio.LoteRps.NumeroLote;
            dest.LoteRps.CpfCnpj = new nfse_tiplan203_rtc.tcCpfCnpj();
            // Only Cnpj maps to Cnpj; every other choice becomes Cpf. The request converters in
            // this class use the same rule for every CpfCnpj pair.
            dest.LoteRps.CpfCnpj.ItemElementName = (orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? nfse_tiplan203_rtc.ItemChoiceType.Cnpj : nfse_tiplan203_rtc.ItemChoiceType.Cpf;
            dest.LoteRps.CpfCnpj.Item = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
            dest.LoteRps.InscricaoMunicipal = orig.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;
            dest.LoteRps.QuantidadeRps = orig.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps;

			// The array and loop follow QuantidadeRps, not the source array length. ListaRps must
			// have at least that many entries or indexing throws, extra entries are ignored, and
			// QuantidadeRps 0 yields an empty list.
			dest.LoteRps.ListaRps = new nfse_tiplan203_rtc.tcDeclaracaoPrestacaoServico[dest.LoteRps.QuantidadeRps];
			for (int i = 0; i < dest.LoteRps.QuantidadeRps; i++)
			{
				dest.LoteRps.ListaRps[i] = new nfse_tiplan203_rtc.tcDeclaracaoPrestacaoServico();
				dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico = new nfse_tiplan203_rtc.tcInfDeclaracaoPrestacaoServico();
				var dest_inf = dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
				var orig_inf = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;

				dest_inf.Rps = new nfse_tiplan203_rtc.tcInfRps();
				var dest_Rps = dest_inf.Rps;
				var orig_Rps = orig_inf.Rps;

				dest_inf.Competencia = orig_inf.Competencia;
				dest_inf.Servico = new nfse_tiplan203_rtc.tcDadosServico();
				var dest_Servico = dest_inf.Servico;
				var orig_Servico = orig_inf.Servico;

				// The declaration Id is "RPS_" plus the RPS number as given: Numero "15" gives
				// "RPS_15", and leading zeros or spaces are kept.
				dest_inf.Id = "RPS_" + orig_Rps.IdentificacaoRps.Numero;
				dest_Rps.IdentificacaoRps = new nfse_tiplan203_rtc.tcIdentificacaoRps();
				dest_Rps.IdentificacaoRps.Numero = orig_Rps.IdentificacaoRps.Numero;
				dest_Rps.IdentificacaoRps.Serie = orig_Rps.IdentificacaoRps.Serie;
				dest_Rps.IdentificacaoRps.Tipo = orig_Rps.IdentificacaoRps.Tipo;
				dest_Rps.DataEmissao = orig_Rps.DataEmissao;
				dest_Rps.Status = orig_Rps.Status;
				// Substitution and intermediary data are not forwarded. RpsSubstituido here and
				// Intermediario at the end of the loop are set to null for every RPS.
				dest_Rps.RpsSubstituido = null;

				dest_inf.RegimeEspecialTributacaoSpecified = orig_inf.RegimeEspecialTributacaoSpecified;
				dest_inf.RegimeEspecialTributacao = orig_inf.RegimeEspecialTributacao;
				dest_inf.OptanteSimplesNacional = orig_inf.OptanteSimplesNacional;
				dest_inf.IncentivoFiscal = orig_inf.IncentivoFiscal;

				dest_Servico.Valores = new nfse_tiplan203_rtc.tcValoresDeclaracaoServico();
				var dest_Valores = dest_Servico.Valores;
				var orig_Valores = orig_Servico.Valores;
				dest_Valores.ValorServicos = orig_Valores.ValorServicos;
				dest_Valores.ValorDeducoes = orig_Valores.ValorDeducoes;
				dest_Valores.ValorDeducoesSpecified = orig_Valores.ValorDeducoesSpecified;
				dest_Valores.ValorPis = orig_Valores.ValorPis;
				dest_Valores.ValorPisSpecified = orig_Valores.ValorPisSpecified;
				dest_Valores.ValorCofins = orig_Valores.ValorCofins;
				dest_Valores.ValorCofinsSpecified = orig_Valores.ValorCofinsSpecified;
				dest_Valores.ValorInss = orig_Valores.ValorInss;
				dest_Valores.ValorInssSpecified = orig_Valores.ValorInssSpecified;
				dest_Valores.ValorIr = orig_Valores.ValorIr;
				dest_Valores.ValorIrSpecified = orig_Valores.ValorIrSpecified;
				dest_Valores.ValorCsll = orig_Valores.ValorCsll;
				dest_Valores.ValorCsllSpecified = orig_Valores.ValorCsllSpecified;
				dest_Valores.OutrasRetencoes = orig_Valores.OutrasRetencoes;
				dest_Valores.OutrasRetencoesSpecified = orig_Valores.OutrasRetencoesSpecified;
				dest_Valores.ValorIss = orig_Valores.ValorIss;			
                // With enviaISS set to "nao", the ISS value is still copied but ValorIssSpecified
                // is false. XmlSerializer omits an element whose Specified flag is false, so
                // ValorIss is not sent.
                if (Funcoes.FunGenericas.BuscaComplementosConfigurador(orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "enviaISS").Trim().ToLower().Equals("nao")) dest_Valores.ValorIssSpecified = false;
                else dest_Valores.ValorIssSpecified = orig_Valores.ValorIssSpecified;
				dest_Valores.Aliquota = orig_Valores.Aliquota;
				dest_Valores.AliquotaSpecified = orig_Valores.AliquotaSpecified;
				dest_Valores.DescontoIncondicionado = orig_Valores.DescontoIncondicionado;
				dest_Valores.DescontoIncondicionadoSpecified = orig_Valores.DescontoIncondicionadoSpecified;
				dest_Valores.DescontoCondicionado = orig_Valores.DescontoCondicionado;
				dest_Valores.DescontoCondicionadoSpecified = orig_Valores.DescontoCondicionadoSpecified;

                // The NBS code comes from the RPS complement first and is then overwritten by the
                // service's own CodigoNbs whenever that is not null. Dots are removed either way,
                // so "1.2345.67" becomes "1234567".
                string codigoNbsTemp = Funcoes.FunGenericas.BuscaCampoComplementoRps(orig, "CodigoNBS", orig_Rps.IdentificacaoRps.Numero, orig_Rps.IdentificacaoRps.Serie, orig_Rps.IdentificacaoRps.Tipo);
                if (!string.IsNullOrEmpty(codigoNbsTemp))
                    dest_Servico.CodigoNbs = codigoNbsTemp.Replace(".", "");

                if (orig_Servico.CodigoNbs != null) 
                    dest_Servico.CodigoNbs = orig_Servico.CodigoNbs.Replace(".", "");

                // The PIS/COFINS situation is sent only when either amount is positive. It uses
                // the service CST, or "01" when CST is empty; with both amounts at zero it is not
                // set here.
                if (orig_Valores.ValorPis > 0 || dest_Valores.ValorCofins > 0)
				{
					dest_Valores.SituacaoTributariaPISCOFINSSpecified = true;
					if (!string.IsNullOrEmpty(orig_Servico.CST))
						dest_Valores.SituacaoTributariaPISCOFINS = orig_Servico.CST;
					else
						dest_Valores.SituacaoTributariaPISCOFINS = "01";
				}

				dest_Servico.IssRetido = orig_Servico.IssRetido;
				dest_Servico.ResponsavelRetencao = orig_Servico.ResponsavelRetencao;
				dest_Servico.ResponsavelRetencaoSpecified = orig_Servico.ResponsavelRetencaoSpecified;
                // A ResponsavelRetencao of 0 is derived from IssRetido: IssRetido 1 gives 1 and
                // marks it specified, and anything else gives 2 but leaves it unspecified.
                // IssRetido 2 then always hides it, so IssRetido 2 with ResponsavelRetencao 1 and
                // Specified true is sent without the element.
                if (dest_Servico.ResponsavelRetencao.Equals(0))
                {
                    if (dest_Servico.IssRetido.Equals(1))
                    {
                        dest_Servico.ResponsavelRetencao = 1;
                        dest_Servico.ResponsavelRetencaoSpecified = true;
                    }
                    else
                    {
                        dest_Servico.ResponsavelRetencao = 2;
                        dest_Servico.ResponsavelRetencaoSpecified = false;
                    }
                }
                if (dest_Servico.IssRetido.Equals(2)) //ISS Normal
                {
                    dest_Servico.ResponsavelRetencaoSpecified = false;
                }

				// The dotted code must match a case exactly. Anything unknown, including "7.02" or
				// "0702", becomes Item0101 without an error.
				dest_Servico.ItemListaServico = RetornaItemLista(orig_Servico.ItemListaServico); // item lista passado como string

				// With enviaCNAE set to "nao", CodigoCnaeSpecified is false, so the code value is
				// copied but not serialized.
				if (Funcoes.FunGenericas.BuscaComplementosConfigurador(orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "enviaCNAE").Trim().ToLower().Equals("nao")) dest_Servico.CodigoCnaeSpecified = false;
				else dest_Servico.CodigoCnaeSpecified = orig_Servico.CodigoCnaeSpecified;
				dest_Servico.CodigoCnae = orig_Servico.CodigoCnae;
				dest_Servico.CodigoTributacaoMunicipio = orig_Servico.CodigoTributacaoMunicipio;
				dest_Servico.Discriminacao = orig_Servico.Discriminacao;
				dest_Servico.CodigoMunicipio = orig_Servico.CodigoMunicipio;
				// This setting is read once per RPS and reused for the tomador address below. With
				// "nao", the service country is set only when it is not empty, "0" or "1058"; any
				// other setting copies CodigoPais as is, null included.
				string TrataExpCodPais = Funcoes.FunGenericas.BuscaComplementosConfigurador(orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "enviaCodPais").Trim().ToLower();
				if(TrataExpCodPais.Equals("nao"))
				{
					if (!String.IsNullOrEmpty(orig_Servico.CodigoPais) && orig_Servico.CodigoPais.Trim() != "0" && orig_Servico.CodigoPais.Trim() != "1058")
						dest_Servico.CodigoPais = orig_Servico.CodigoPais.ToString();
				}
				else
				{
					dest_Servico.CodigoPais = orig_Servico.CodigoPais;
				}
				dest_Servico.ExigibilidadeISS = orig_Servico.ExigibilidadeISS;
				dest_Servico.MunicipioIncidenciaSpecified = false;
				// MunicipioIncidencia is sent only for ExigibilidadeISS 1, 6 or 7, and then
				// repeats the service CodigoMunicipio. For other values the flag stays false.
				if (orig_Servico.ExigibilidadeISS == 1 || orig_Servico.ExigibilidadeISS == 6 || orig_Servico.ExigibilidadeISS == 7)
				{
					dest_Servico.MunicipioIncidenciaSpecified = true;
					dest_Servico.MunicipioIncidencia = orig_Servico.CodigoMunicipio;
				}
				dest_Servico.NumeroProcesso = orig_Servico.NumeroProcesso;

                //IBSCBS
                if (orig_inf.IBSCBS != null)
                {
                    // IBS/CBS data are sent only when the source has them.
                    // OperacaoUsoConsumoPessoal is fixed at "0". The tax situation and
                    // classification are filled only when valores, trib and gIBSCBS are all
                    // present; otherwise ValoresTributos stays unset.
                    var IBSCBS = orig_inf.IBSCBS;
                    dest_Servico.IBSCBS = new nfse_tiplan203_rtc.tcIBSCBS();
                    dest_Servico.IBSCBS.Operacao = IBSCBS.cIndOp;
                    dest_Servico.IBSCBS.OperacaoUsoConsumoPessoal = "0";
                    if (IBSCBS.valores != null && IBSCBS.valores.trib != null && IBSCBS.valores.trib.gIBSCBS != null)
                    {
                        var tribIBSCBS = IBSCBS.valores.trib;
                        dest_Servico.IBSCBS.ValoresTributos = new nfse_tiplan203_rtc.tcValoresTributos();
                        dest_Servico.IBSCBS.ValoresTributos.SituacaoTributaria = tribIBSCBS.gIBSCBS.CST;
                        dest_Servico.IBSCBS.ValoresTributos.ClassificacaoTributaria = tribIBSCBS.gIBSCBS.cClassTrib;
                    }
                }

				// Provider identity comes from each RPS's own Prestador here, whereas
				// ConverteGerarNfseEnvio takes CpfCnpj and InscricaoMunicipal from the lot header.
				dest_inf.Prestador = new nfse_tiplan203_rtc.tcIdentificacaoPrestador();
				dest_inf.Prestador.CpfCnpj = new nfse_tiplan203_rtc.tcCpfCnpj();
				dest_inf.Prestador.CpfCnpj.ItemElementName = (orig_inf.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? nfse_tiplan203_rtc.ItemChoiceType.Cnpj : nfse_tiplan203_rtc.ItemChoiceType.Cpf;
				dest_inf.Prestador.CpfCnpj.Item = orig_inf.Prestador.CpfCnpj.Item;
				dest_inf.Prestador.InscricaoMunicipal = orig_inf.Prestador.InscricaoMunicipal;

				dest_inf.Tomador = new nfse_tiplan203_rtc.tcDadosTomador();
				var dest_Tomador = dest_inf.Tomador;
				var orig_Tomador = orig_inf.Tomador;
				// IdentificacaoTomador and its CpfCnpj are created only when present in the
				// source, while RazaoSocial is copied in every case. Tomador itself must not be
				// null.
				if (orig_Tomador.IdentificacaoTomador != null)
				{
					dest_Tomador.IdentificacaoTomador = new nfse_tiplan203_rtc.tcIdentificacaoTomador();
					if (orig_Tomador.IdentificacaoTomador.CpfCnpj != null)
					{
						dest_Tomador.IdentificacaoTomador.CpfCnpj = new nfse_tiplan203_rtc.tcCpfCnpj();
						dest_Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = (orig_Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? nfse_tiplan203_rtc.ItemChoiceType.Cnpj : nfse_tiplan203_rtc.ItemChoiceType.Cpf;
						dest_Tomador.IdentificacaoTomador.CpfCnpj.Item = orig_Tomador.IdentificacaoTomador.CpfCnpj.Item;
					}
					dest_Tomador.IdentificacaoTomador.InscricaoMunicipal = orig_Tomador.IdentificacaoTomador.InscricaoMunicipal;
				}
				dest_Tomador.RazaoSocial = orig_Tomador.RazaoSocial;

				// For ExigibilidadeISS 4, a non-null country from ComplementoServicos[i] overrides
				// the value chosen above. ComplementoServicos must then have an entry at the same
				// index as the RPS.
				if (orig_Servico.ExigibilidadeISS == 4)
				{
					if (orig.ComplementoServicos[i].Servico.CodigoPais != null)
						dest_Servico.CodigoPais = orig.ComplementoServicos[i].Servico.CodigoPais;
				}

				if (orig_Tomador.Endereco != null)
				{
					dest_Tomador.Endereco = new nfse_tiplan203_rtc.tcEndereco();
					dest_Tomador.Endereco.Endereco = orig_Tomador.Endereco.Endereco;
					dest_Tomador.Endereco.Numero = orig_Tomador.Endereco.Numero;
					dest_Tomador.Endereco.Complemento = orig_Tomador.Endereco.Complemento;
					dest_Tomador.Endereco.Bairro = orig_Tomador.Endereco.Bairro;
					dest_Tomador.Endereco.CodigoMunicipioSpecified = orig_Tomador.Endereco.CodigoMunicipioSpecified;
					dest_Tomador.Endereco.CodigoMunicipio = orig_Tomador.Endereco.CodigoMunicipio;
					// SelecionaUF maps any unrecognised text to DF and throws on a null Uf, so an
					// address with an unrecognised state is sent as DF.
					dest_Tomador.Endereco.Uf = SelecionaUF(orig_Tomador.Endereco.Uf);
					dest_Tomador.Endereco.UfSpecified = string.IsNullOrEmpty(dest_Tomador.Endereco.Uf.ToString()) ? false : true;
					// The tomador country depends on the same setting. With "nao", it is sent when
					// the numeric code is neither 0 nor 1058. Otherwise it is sent only when the
					// service country chosen above is non-empty and not "1058". Cep is copied in
					// both cases.
					if(TrataExpCodPais.Equals("nao"))
					{
						if (orig_Tomador.Endereco.CodigoPais != 0 && orig_Tomador.Endereco.CodigoPais != 1058)
							dest_Tomador.Endereco.CodigoPais = orig_Tomador.Endereco.CodigoPais.ToString();
						dest_Tomador.Endereco.Cep = orig_Tomador.Endereco.Cep;
					}
					else
					{
						if (!String.IsNullOrEmpty(dest_Servico.CodigoPais) && dest_Servico.CodigoPais.Trim() != "1058")
							dest_Tomador.Endereco.CodigoPais = orig_Tomador.Endereco.CodigoPais.ToString();
						dest_Tomador.Endereco.Cep = orig_Tomador.Endereco.Cep;
					}
				}
				if (orig_Tomador.Contato != null)
				{
					dest_Tomador.Contato = new nfse_tiplan203_rtc.tcContato();
					dest_Tomador.Contato.Telefone = orig_Tomador.Contato.Telefone;
					dest_Tomador.Contato.Email = orig_Tomador.Contato.Email;
				}

				dest_inf.Intermediario = null;
			}
			return dest;
		}

		/// <summary>
		/// ItemsElementName and Items are parallel arrays, and each pair is copied by kind. A kind
		/// outside the four handled leaves a null item paired with the enum's default name.
		/// </summary>
		private EnviarLoteRpsResposta ConverteEnviarLoteRpsResposta(nfse_tiplan203_rtc.EnviarLoteRpsResposta orig)
		{
			EnviarLoteRpsResposta dest = new EnviarLoteRpsResposta();

			dest.Items = new object[orig.Items.Length];
			dest.ItemsElementName = new ItemsChoiceType3[orig.Items.Length];
			for (int i = 0; i < orig.Items.Length; i++)
			{
                if (orig.ItemsElementName[i] == nfse_tiplan203_rtc.ItemsChoiceType3.NumeroLote)
                {
                    dest.ItemsElementName[i] = ItemsChoiceType3.NumeroLote;
                    dest.Items[i] = orig.Items[i];
                }
                else if (orig.ItemsElementName[i] == nfse_tiplan203_rtc.ItemsChoiceType3.DataRecebimento)
                {
                    dest.ItemsElementName[i] = ItemsChoiceType3.DataRecebimento;
                    dest.Items[i] = orig.Items[i];
                }
                else if (orig.ItemsElementName[i] == nfse_tiplan203_rtc.ItemsChoiceType3.Protocolo)
                {
                    dest.ItemsElementName[i] = ItemsChoiceType3.Protocolo;
                    dest.Items[i] = orig.Items[i];
                    // Protocolo is also stored in the protocolo field; the cast requires the item
                    // to be a string.
                    protocolo = (string)orig.Items[i];
                }
                else if (orig.ItemsElementName[i] == nfse_tiplan203_rtc.ItemsChoiceType3.ListaMensagemRetorno)
                {
                    dest.ItemsElementName[i] = ItemsChoiceType3.ListaMensagemRetorno;
                    dest.Items[i] = new ListaMensagemRetorno();
                    // The messages are copied into a fresh nfsetipos list, so the returned reply
                    // holds the caller's type instead of the schema type.
                    ConverteListaMensagemRetorno((nfse_tiplan203_rtc.ListaMensagemRetorno)orig.Items[i], (ListaMensagemRetorno)dest.Items[i]);
                }
			}
			return dest;
		}

		/// <summary>
		/// Builds a single-note request from the first RPS of the lot only; other RPS entries, and
		/// ComplementoServicos beyond index 0, are ignored. The mapping rules match
		/// ConverteEnviarLoteRpsEnvio except where noted.
		/// </summary>
		private nfse_tiplan203_rtc.GerarNfseEnvio ConverteGerarNfseEnvio(BeltaroEnviarLoteRpsEnvio orig)
		{
			nfse_tiplan203_rtc.GerarNfseEnvio dest = new nfse_tiplan203_rtc.GerarNfseEnvio();

			dest.Rps = new nfse_tiplan203_rtc.tcDeclaracaoPrestacaoServico();
			dest.Rps.InfDeclaracaoPrestacaoServico = new nfse_tiplan203_rtc.tcInfDeclaracaoPrestacaoServico();
			var dest_inf = dest.Rps.InfDeclaracaoPrestacaoServico;
			var orig_inf = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico;

			dest_inf.Rps = new nfse_tiplan203_rtc.tcInfRps();
			var dest_Rps = dest_inf.Rps;
			var orig_Rps = orig_inf.Rps;

			dest_inf.Competencia = orig_inf.Competencia;
			dest_inf.Servico = new nfse_tiplan203_rtc.tcDadosServico();
			var dest_Servico = dest_inf.Servico;
			var orig_Servico = orig_inf.Servico;

			// The source Rps.Id becomes the Id of both the Rps and the declaration, instead of the
			// "RPS_" prefix used for lots.
			dest_Rps.Id = orig_Rps.Id;
			dest_Rps.IdentificacaoRps = new nfse_tiplan203_rtc.tcIdentificacaoRps();
            // The number is trimmed, parsed and printed again, which drops leading zeros: " 0015"
            // becomes "15". Text that is not an Int32 makes Convert.ToInt32 throw FormatException
            // or OverflowException.
            int numero = Convert.ToInt32(orig_Rps.IdentificacaoRps.Numero.Trim());
            dest_Rps.IdentificacaoRps.Numero = numero.ToString();
            dest_Rps.IdentificacaoRps.Serie = orig_Rps.IdentificacaoRps.Serie;
			dest_Rps.IdentificacaoRps.Tipo = orig_Rps.IdentificacaoRps.Tipo;
			dest_Rps.DataEmissao = orig_Rps.DataEmissao;
			dest_Rps.Status = orig_Rps.Status;
			dest_Rps.RpsSubstituido = null;

			dest_inf.Id = orig_Rps.Id;
			dest_inf.RegimeEspecialTributacaoSpecified = orig_inf.RegimeEspecialTributacaoSpecified;
			dest_inf.RegimeEspecialTributacao = orig_inf.RegimeEspecialTributacao;
			dest_inf.OptanteSimplesNacional = orig_inf.OptanteSimplesNacional;
			dest_inf.IncentivoFiscal = orig_inf.IncentivoFiscal;

			dest_Servico.Valores = new nfse_tiplan203_rtc.tcValoresDeclaracaoServico();
			var dest_Valores = dest_Servico.Valores;
			var orig_Valores = orig_Servico.Valores;
			dest_Valores.ValorServicos = orig_Valores.ValorServicos;

			dest_Valores.ValorDeducoesSpecified = orig_Valores.ValorDeducoesSpecified;
			dest_Valores.ValorDeducoes = orig_Valores.ValorDeducoes;
			dest_Valores.ValorPisSpecified = orig_Valores.ValorPisSpecified;
			dest_Valores.ValorPis = orig_Valores.ValorPis;
			dest_Valores.ValorCofinsSpecified = orig_Valores.ValorCofinsSpecified;
			dest_Valores.ValorCofins = orig_Valores.ValorCofins;
			dest_Valores.ValorInssSpecified = orig_Valores.ValorInssSpecified;
			dest_Valores.ValorInss = orig_Valores.ValorInss;
			dest_Valores.ValorIrSpecified = orig_Valores.ValorIrSpecified;
			dest_Valores.ValorIr = orig_Valores.ValorIr;
			dest_Valores.ValorCsllSpecified = orig_Valores.ValorCsllSpecified;
			dest_Valores.ValorCsll = orig_Valores.ValorCsll;
			dest_Valores.OutrasRetencoesSpecified = orig_Valores.OutrasRetencoesSpecified;
			dest_Valores.OutrasRetencoes = orig_Valores.OutrasRetencoes;

            string codigoNbsTemp = Funcoes.FunGenericas.BuscaCampoComplementoRps(orig, "CodigoNBS", orig_Rps.IdentificacaoRps.Numero, orig_Rps.IdentificacaoRps.Serie, orig_Rps.IdentificacaoRps.Tipo);
            if (!string.IsNullOrEmpty(codigoNbsTemp))
                dest_Servico.CodigoNbs = codigoNbsTemp.Replace(".", "");

            if (orig_Servico.CodigoNbs != null)
                dest_Servico.CodigoNbs = orig_Servico.CodigoNbs.Replace(".", "");

            if (orig_Valores.ValorPis > 0 || dest_Valores.ValorCofins > 0)
            {
                dest_Valores.SituacaoTributariaPISCOFINSSpecified = true;
                if (!string.IsNullOrEmpty(orig_Servico.CST))
                    dest_Valores.SituacaoTributariaPISCOFINS = orig_Servico.CST;
                else
                    dest_Valores.SituacaoTributariaPISCOFINS = "01";
            }

			dest_Valores.ValorIss = orig_Valores.ValorIss;			
            if (Funcoes.FunGenericas.BuscaComplementosConfigurador(orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "enviaISS").Trim().ToLower().Equals("nao")) dest_Valores.ValorIssSpecified = false;
            else dest_Valores.ValorIssSpecified = orig_Valores.ValorIssSpecified;
			dest_Valores.Aliquota = orig_Valores.Aliquota;
			dest_Valores.AliquotaSpecified = orig_Valores.AliquotaSpecified;
			dest_Valores.DescontoIncondicionadoSpecified = orig_Valores.DescontoIncondicionadoSpecified;
			dest_Valores.DescontoIncondicionado = orig_Valores.DescontoIncondicionado;
			dest_Valores.DescontoCondicionadoSpecified = orig_Valores.DescontoCondicionadoSpecified;
			dest_Valores.DescontoCondicionado = orig_Valores.DescontoCondicionado;

            //IBSCBS
            if (orig_inf.IBSCBS != null)
            {
                var IBSCBS = orig_inf.IBSCBS;
                dest_Servico.IBSCBS = new nfse_tiplan203_rtc.tcIBSCBS();
                dest_Servico.IBSCBS.Operacao = IBSCBS.cIndOp;
                dest_Servico.IBSCBS.OperacaoUsoConsumoPessoal = "0";
                if (IBSCBS.valores != null && IBSCBS.valores.trib != null && IBSCBS.valores.trib.gIBSCBS != null)
                {
                    var tribIBSCBS = IBSCBS.valores.trib;
                    dest_Servico.IBSCBS.ValoresTributos = new nfse_tiplan203_rtc.tcValoresTributos();
                    dest_Servico.IBSCBS.ValoresTributos.SituacaoTributaria = tribIBSCBS.gIBSCBS.CST;
                    dest_Servico.IBSCBS.ValoresTributos.ClassificacaoTributaria = tribIBSCBS.gIBSCBS.cClassTrib;
                }
            }

			dest_Servico.IssRetido = orig_Servico.IssRetido;
			dest_Servico.ResponsavelRetencao = orig_Servico.ResponsavelRetencao;
			dest_Servico.ResponsavelRetencaoSpecified = orig_Servico.ResponsavelRetencaoSpecified;
            if (dest_Servico.ResponsavelRetencao.Equals(0))
            {
                if (dest_Servico.IssRetido.Equals(1))
                {
                    dest_Servico.ResponsavelRetencao = 1;
                    dest_Servico.ResponsavelRetencaoSpecified = true;
                }
                else
                {
                    dest_Servico.ResponsavelRetencao = 2;
                    dest_Servico.ResponsavelRetencaoSpecified = false;
                }
            }
            if (dest_Servico.IssRetido.Equals(2)) //ISS Normal
            {
                dest_Servico.ResponsavelRetencaoSpecified = false;
            }

			dest_Servico.ItemListaServico = RetornaItemLista(orig_Servico.ItemListaServico); // item lista passado como string
			if (Funcoes.FunGenericas.BuscaComplementosConfigurador(orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "enviaCNAE").Trim().ToLower().Equals("nao")) dest_Servico.CodigoCnaeSpecified = false;
			else dest_Servico.CodigoCnaeSpecified = orig_Servico.CodigoCnaeSpecified;
			dest_Servico.CodigoCnae = orig_Servico.CodigoCnae;
			dest_Servico.CodigoTributacaoMunicipio = orig_Servico.CodigoTributacaoMunicipio;
			dest_Servico.Discriminacao = orig_Servico.Discriminacao;
			dest_Servico.CodigoMunicipio = orig_Servico.CodigoMunicipio;
			string TrataExpCodPais = Funcoes.FunGenericas.BuscaComplementosConfigurador(orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "enviaCodPais").Trim().ToLower();
			if (TrataExpCodPais.Equals("nao"))
			{
				if (!String.IsNullOrEmpty(orig_Servico.CodigoPais) && orig_Servico.CodigoPais.Trim() != "0" && orig_Servico.CodigoPais.Trim() != "1058")
					dest_Servico.CodigoPais = orig_Servico.CodigoPais.ToString();
			}
			else
			{
				dest_Servico.CodigoPais = orig_Servico.CodigoPais;
			}
			dest_Servico.ExigibilidadeISS = orig_Servico.ExigibilidadeISS;
			dest_Servico.MunicipioIncidenciaSpecified = false;
			if (orig_Servico.ExigibilidadeISS == 1 || orig_Servico.ExigibilidadeISS == 6 || orig_Servico.ExigibilidadeISS == 7)
			{
				dest_Servico.MunicipioIncidenciaSpecified = true;
				dest_Servico.MunicipioIncidencia = orig_Servico.CodigoMunicipio;
			}
			dest_Servico.NumeroProcesso = orig_Servico.NumeroProcesso;

			dest_inf.Prestador = new nfse_tiplan203_rtc.tcIdentificacaoPrestador();
			dest_inf.Prestador.CpfCnpj = new nfse_tiplan203_rtc.tcCpfCnpj();
			dest_inf.Prestador.CpfCnpj.ItemElementName = (orig_inf.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? nfse_tiplan203_rtc.ItemChoiceType.Cnpj : nfse_tiplan203_rtc.ItemChoiceType.Cpf;
			// The element kind comes from the RPS's Prestador, but CpfCnpj and InscricaoMunicipal
			// come from the lot header, so both should describe the same provider.
			dest_inf.Prestador.CpfCnpj.Item = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
			dest_inf.Prestador.InscricaoMunicipal = orig.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;

			dest_inf.Tomador = new nfse_tiplan203_rtc.tcDadosTomador();
			var dest_Tomador = dest_inf.Tomador;
			var orig_Tomador = orig_inf.Tomador;
			if (orig_Tomador.IdentificacaoTomador != null)
			{
				dest_Tomador.IdentificacaoTomador = new nfse_tiplan203_rtc.tcIdentificacaoTomador();
				if (orig_Tomador.IdentificacaoTomador.CpfCnpj != null)
				{
					dest_Tomador.IdentificacaoTomador.CpfCnpj = new nfse_tiplan203_rtc.tcCpfCnpj();
					dest_Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = (orig_Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? nfse_tiplan203_rtc.ItemChoiceType.Cnpj : nfse_tiplan203_rtc.ItemChoiceType.Cpf;
					dest_Tomador.IdentificacaoTomador.CpfCnpj.Item = orig_Tomador.IdentificacaoTomador.CpfCnpj.Item;
				}
				dest_Tomador.IdentificacaoTomador.InscricaoMunicipal = orig_Tomador.IdentificacaoTomador.InscricaoMunicipal;
			}
			dest_Tomador.RazaoSocial = orig_Tomador.RazaoSocial;

			// ComplementoServicos[0] is used because only the first RPS is sent.
			if(orig_Servico.ExigibilidadeISS == 4)
			{
				if(orig.ComplementoServicos[0].Servico.CodigoPais != null)
				   dest_Servico.CodigoPais = orig.ComplementoServicos[0].Servico.CodigoPais;
			}

			if (orig_Tomador.Endereco != null)
			{
				dest_Tomador.Endereco = new nfse_tiplan203_rtc.tcEndereco();
				dest_Tomador.Endereco.Endereco = orig_Tomador.Endereco.Endereco;
				dest_Tomador.Endereco.Numero = orig_Tomador.Endereco.Numero;
				dest_Tomador.Endereco.Complemento = orig_Tomador.Endereco.Complemento;
				dest_Tomador.Endereco.Bairro = orig_Tomador.Endereco.Bairro;
				dest_Tomador.Endereco.CodigoMunicipioSpecified = orig_Tomador.Endereco.CodigoMunicipioSpecified;
				dest_Tomador.Endereco.CodigoMunicipio = orig_Tomador.Endereco.CodigoMunicipio;
				dest_Tomador.Endereco.Uf = SelecionaUF(orig_Tomador.Endereco.Uf);
				dest_Tomador.Endereco.UfSpecified = string.IsNullOrEmpty(dest_Tomador.Endereco.Uf.ToString()) ? false : true;
				// Without "nao", the tomador country is always written here, even when the service
				// country is "1058"; a code of 0 is sent as "0".
				if (TrataExpCodPais.Equals("nao"))
				{
					if (orig_Tomador.Endereco.CodigoPais != 0 && orig_Tomador.Endereco.CodigoPais != 1058)
						dest_Tomador.Endereco.CodigoPais = orig_Tomador.Endereco.CodigoPais.ToString();
				}
                else
					dest_Tomador.Endereco.CodigoPais = orig_Tomador.Endereco.CodigoPais.ToString();
				dest_Tomador.Endereco.Cep = orig_Tomador.Endereco.Cep;
			}
			if (orig_Tomador.Contato != null)
			{
				dest_Tomador.Contato = new nfse_tiplan203_rtc.tcContato();
				dest_Tomador.Contato.Telefone = orig_Tomador.Contato.Telefone;
				dest_Tomador.Contato.Email = orig_Tomador.Contato.Email;
			}

			dest_inf.Intermediario = null;

			return dest;
		}

        /// <summary>
        /// Maps a single-note reply onto the lot-sending reply shape. An error list becomes one
        /// ListaMensagemRetorno item. A note list becomes NumeroLote, DataRecebimento set to the
        /// local time of conversion, and Protocolo equal to the lot number, which is also stored in
        /// protocolo. NumeroNfse is written only when CompNfse, Nfse and InfNfse are all present. A
        /// null Item throws at GetType.
        /// </summary>
        private EnviarLoteRpsResposta ConverteGerarNfseResposta(nfse_tiplan203_rtc.GerarNfseResposta orig, string NumeroLote, ref string NumeroNfse)
        {
            EnviarLoteRpsResposta dest = new EnviarLoteRpsResposta();

            if (orig.Item.GetType() == typeof(nfse_tiplan203_rtc.ListaMensagemRetorno))
            {
                dest.Items = new ListaMensagemRetorno[1];
                dest.ItemsElementName = new ItemsChoiceType3[1];
                dest.Items[0] = new ListaMensagemRetorno();
                dest.ItemsElementName[0] = ItemsChoiceType3.ListaMensagemRetorno;
                ConverteListaMensagemRetorno((nfse_tiplan203_rtc.ListaMensagemRetorno)orig.Item, (ListaMensagemRetorno)dest.Items[0]);
            }

            if(orig.Item.GetType() == typeof(nfse_tiplan203_rtc.GerarNfseRespostaListaNfse))
            {
                var respLNFSE = (nfse_tiplan203_rtc.GerarNfseRespostaListaNfse)orig.Item;
                if (respLNFSE.CompNfse != null)
                {
                    if (respLNFSE.CompNfse.Nfse != null)
                    {
                        if (respLNFSE.CompNfse.Nfse.InfNfse != null)
                        {
                            NumeroNfse = respLNFSE.CompNfse.Nfse.InfNfse.Numero;
                        }
                    }
                }

                dest.Items = new object[3];
                dest.ItemsElementName = new ItemsChoiceType3[3];
                dest.ItemsElementName[0] = ItemsChoiceType3.NumeroLote;
                dest.Items[0] = NumeroLote;
                dest.ItemsElementName[1] = ItemsChoiceType3.DataRecebimento;
                dest.Items[1] = DateTime.Now;
                dest.ItemsElementName[2] = ItemsChoiceType3.Protocolo;
                dest.Items[2] = NumeroLote;
                protocolo = NumeroLote;
            }

            return dest;
        }

        /// <summary>
        /// Copies only the provider identity and the protocol; the protocol string passes through
        /// unchanged.
        /// </summary>
        public nfse_tiplan203_rtc.ConsultarLoteRpsEnvio ConverteConsultarLoteRpsEnvio(BeltaroConsultarLoteRpsEnvio orig)
		{
			nfse_tiplan203_rtc.ConsultarLoteRpsEnvio dest = new nfse_tiplan203_rtc.ConsultarLoteRpsEnvio();
			dest.Prestador = new nfse_tiplan203_rtc.tcIdentificacaoPrestador();
			dest.Prestador.CpfCnpj = new nfse_tiplan203_rtc.tcCpfCnpj();
			dest.Prestador.CpfCnpj.ItemElementName = (orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? nfse_tiplan203_rtc.ItemChoiceType.Cnpj : nfse_tiplan203_rtc.ItemChoiceType.Cpf;
			dest.Prestador.CpfCnpj.Item = orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;
			dest.Prestador.InscricaoMunicipal = orig.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal;
			dest.Protocolo = orig.ConsultarLoteRpsEnvio.Protocolo;
			return dest;
		}

		/// <summary>
		/// Situacao is copied as is. Error lists, per-RPS error lists and note lists each get their
		/// own target type; for notes only CompNfse[0] is converted and stamped with versao "2.03".
		/// </summary>
		public ConsultarLoteRpsResposta ConverteConsultarLoteRpsResposta(nfse_tiplan203_rtc.ConsultarLoteRpsResposta orig)
		{
			ConsultarLoteRpsResposta dest = new ConsultarLoteRpsResposta();

			dest.Situacao = orig.Situacao;

			if (orig.Item.GetType() == typeof(nfse_tiplan203_rtc.ListaMensagemRetorno))
			{
				dest.Item = new nfsetipos.ListaMensagemRetorno();
				ConverteListaMensagemRetorno((nfse_tiplan203_rtc.ListaMensagemRetorno)orig.Item, (ListaMensagemRetorno)dest.Item);
			}

			if (orig.Item.GetType() == typeof(nfse_tiplan203_rtc.ListaMensagemRetornoLote))
			{
				dest.Item = new ListaMensagemRetornoLote();
				ConverteListaMensagemRetornoLote((nfse_tiplan203_rtc.ListaMensagemRetornoLote)orig.Item, (ListaMensagemRetornoLote)dest.Item);
			}

			else if (orig.Item.GetType() == typeof(nfse_tiplan203_rtc.ConsultarLoteRpsRespostaListaNfse))
			{
				dest.Item = new nfsetipos.ConsultarLoteRpsRespostaListaNfse();
				var listCompNfse = new tcCompNfse[1];
				listCompNfse[0] = new tcCompNfse();

				var orig_ListaNfse = (nfse_tiplan203_rtc.ConsultarLoteRpsRespostaListaNfse)orig.Item;

				listCompNfse[0].Nfse = new tcNfse();
				listCompNfse[0].Nfse.versao = "2.03";
				listCompNfse[0].Nfse.InfNfse = new tcInfNfse();

				var nfseOrig = orig_ListaNfse.CompNfse[0].Nfse.InfNfse;
				var nfseDest = listCompNfse[0].Nfse.InfNfse;

				ConverteNfse(nfseOrig, nfseDest);

				((ConsultarLoteRpsRespostaListaNfse)dest.Item).CompNfse = listCompNfse;
			}

			return dest;
		}

		/// <summary>
		/// Copies the provider identity and the RPS number, series and type unchanged.
		/// </summary>
		public nfse_tiplan203_rtc.ConsultarNfseRpsEnvio ConverteConsultarNfseRpsEnvio(BeltaroConsultarNfseRpsEnvio orig)
		{
			nfse_tiplan203_rtc.ConsultarNfseRpsEnvio dest = new nfse_tiplan203_rtc.ConsultarNfseRpsEnvio();
			dest.Prestador = new nfse_tiplan203_rtc.tcIdentificacaoPrestador();
			dest.Prestador.CpfCnpj = new nfse_tiplan203_rtc.tcCpfCnpj();
			dest.Prestador.CpfCnpj.ItemElementName = (orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? nfse_tiplan203_rtc.ItemChoiceType.Cnpj : nfse_tiplan203_rtc.ItemChoiceType.Cpf;
			dest.Prestador.CpfCnpj.Item = orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item;
			dest.Prestador.InscricaoMunicipal = orig.ConsultarNfseRpsEnvio.Prestador.InscricaoMunicipal;
			dest.IdentificacaoRps = new nfse_tiplan203_rtc.tcIdentificacaoRps();
			dest.IdentificacaoRps.Numero = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero;
			dest.IdentificacaoRps.Serie = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie;
			dest.IdentificacaoRps.Tipo = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Tipo;
			return dest;
		}

		/// <summary>
		/// A ListaMensagemRetorno becomes the caller's list type, and a tcCompNfse is rebuilt
		/// through ConverteNfse. Any other item type leaves dest.Item null, and a null Item throws
		/// at GetType.
		/// </summary>
		public ConsultarNfseRpsResposta ConverteConsultarNfseRpsResposta(nfse_tiplan203_rtc.ConsultarNfseRpsResposta orig)
		{
			ConsultarNfseRpsResposta dest = new ConsultarNfseRpsResposta();

			if (orig.Item.GetType() == typeof(nfse_tiplan203_rtc.ListaMensagemRetorno))
			{
				dest.Item = new nfsetipos.ListaMensagemRetorno();
				ConverteListaMensagemRetorno((nfse_tiplan203_rtc.ListaMensagemRetorno)orig.Item, (ListaMensagemRetorno)dest.Item);
			}

			if (orig.Item.GetType() == typeof(nfse_tiplan203_rtc.tcCompNfse))
			{
				var dest_Comp = new tcCompNfse();
				dest_Comp.Nfse = new tcNfse();
				dest_Comp.Nfse.InfNfse = new tcInfNfse();

				var nfseOrig = ((nfse_tiplan203_rtc.tcCompNfse)orig.Item).Nfse.InfNfse;
				var nfseDest = dest_Comp.Nfse.InfNfse;

				ConverteNfse(nfseOrig, nfseDest);

				dest.Item = dest_Comp;
			}

			return dest;
		}

		/// <summary>
		/// Both range bounds pass through Funcoes.FunGenericas.retornaNumeroNfse before they are
		/// set, and Pagina is copied unchanged.
		/// </summary>
		public nfse_tiplan203_rtc.ConsultarNfseFaixaEnvio ConverteConsultarNfseEnvio(BeltaroConsultarNfseEnvio orig)
		{
			nfse_tiplan203_rtc.ConsultarNfseFaixaEnvio dest = new nfse_tiplan203_rtc.ConsultarNfseFaixaEnvio();
			dest.Prestador = new nfse_tiplan203_rtc.tcIdentificacaoPrestador();
			dest.Prestador.CpfCnpj = new nfse_tiplan203_rtc.tcCpfCnpj();
			dest.Prestador.CpfCnpj.ItemElementName = (orig.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? nfse_tiplan203_rtc.ItemChoiceType.Cnpj : nfse_tiplan203_rtc.ItemChoiceType.Cpf;
			dest.Prestador.CpfCnpj.Item = orig.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item;
			dest.Prestador.InscricaoMunicipal = orig.ConsultarNfseFaixaEnvio.Prestador.InscricaoMunicipal;
			dest.Faixa = new nfse_tiplan203_rtc.ConsultarNfseFaixaEnvioFaixa();
			dest.Faixa.NumeroNfseInicial = Funcoes.FunGenericas.retornaNumeroNfse(orig.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial);
			dest.Faixa.NumeroNfseFinal = Funcoes.FunGenericas.retornaNumeroNfse(orig.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseFinal);
			dest.Pagina = orig.ConsultarNfseFaixaEnvio.Pagina;
			return dest;
		}

		/// <summary>
		/// Follows the same pattern as the lot reply: errors are copied into the caller's list
		/// type, and for a note list only the first CompNfse is converted, so later notes in the
		/// range are dropped.
		/// </summary>
		public ConsultarNfseFaixaResposta ConverteConsultarNfseResposta(nfse_tiplan203_rtc.ConsultarNfseFaixaResposta orig)
		{
			ConsultarNfseFaixaResposta dest = new ConsultarNfseFaixaResposta();

			if (orig.Item.GetType() == typeof(nfse_tiplan203_rtc.ListaMensagemRetorno))
			{
				dest.Item = new nfsetipos.ListaMensagemRetorno();
				ConverteListaMensagemRetorno((nfse_tiplan203_rtc.ListaMensagemRetorno)orig.Item, (ListaMensagemRetorno)dest.Item);
			}

			if (orig.Item.GetType() == typeof(nfse_tiplan203_rtc.ConsultarNfseFaixaRespostaListaNfse))
			{
				dest.Item = new nfsetipos.ConsultarNfseFaixaRespostaListaNfse();
				var listCompNfse = new tcCompNfse[1];
				listCompNfse[0] = new tcCompNfse();

				var orig_ListaNfse = (nfse_tiplan203_rtc.ConsultarNfseFaixaRespostaListaNfse)orig.Item;

				listCompNfse[0].Nfse = new tcNfse();
				listCompNfse[0].Nfse.versao = "2.03";
				listCompNfse[0].Nfse.InfNfse = new tcInfNfse();
				var nfseOrig = orig_ListaNfse.CompNfse[0].Nfse.InfNfse;
				var nfseDest = listCompNfse[0].Nfse.InfNfse;

				ConverteNfse(nfseOrig, nfseDest);

				((ConsultarNfseFaixaRespostaListaNfse)dest.Item).CompNfse = listCompNfse;
			}

			return dest;
		}

		/// <summary>
		/// Builds a cancellation request from the caller's pedido, with the NFS-e number passed
		/// through retornaNumeroNfse. CodigoCancelamentoSpecified is forced true, so the code is
		/// serialized even when it holds its default value.
		/// </summary>
		public nfse_tiplan203_rtc.CancelarNfseEnvio ConverteCancelarNfseEnvio(BeltaroCancelarNfseEnvio orig)
		{
			nfse_tiplan203_rtc.CancelarNfseEnvio dest = new nfse_tiplan203_rtc.CancelarNfseEnvio();
			dest.Pedido = new nfse_tiplan203_rtc.tcPedidoCancelamento();
			dest.Pedido.InfPedidoCancelamento = new nfse_tiplan203_rtc.tcInfPedidoCancelamento();
			dest.Pedido.InfPedidoCancelamento.Id = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.Id;
			dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new nfse_tiplan203_rtc.tcIdentificacaoNfse();
			dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new nfse_tiplan203_rtc.tcCpfCnpj();
			dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = (orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? nfse_tiplan203_rtc.ItemChoiceType.Cnpj : nfse_tiplan203_rtc.ItemChoiceType.Cpf;
			dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
			dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
			dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = Funcoes.FunGenericas.retornaNumeroNfse(orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);
			dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
			dest.Pedido.InfPedidoCancelamento.CodigoCancelamento = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamento;
			dest.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = true;
			return dest;
		}

		/// <summary>
		/// A cancellation reply holds either an error list or a tcRetCancelamento. The latter is
		/// rebuilt only when NfseCancelamento is present and its ToString() is non-empty; otherwise
		/// Item is left null.
		/// </summary>
		public CancelarNfseResposta ConverteCancelarNfseResposta(nfse_tiplan203_rtc.CancelarNfseResposta orig)
		{
			CancelarNfseResposta dest = new CancelarNfseResposta();

			if (orig.Item.GetType() == typeof(nfse_tiplan203_rtc.ListaMensagemRetorno))
			{
				dest.Item = new nfsetipos.ListaMensagemRetorno();
				ConverteListaMensagemRetorno((nfse_tiplan203_rtc.ListaMensagemRetorno)orig.Item, (ListaMensagemRetorno)dest.Item);
			}

			if (orig.Item.GetType() == typeof(nfse_tiplan203_rtc.tcRetCancelamento))
			{
				var respCancelamento = (nfse_tiplan203_rtc.tcRetCancelamento)orig.Item;
				if (respCancelamento.NfseCancelamento == null || respCancelamento.NfseCancelamento.ToString().Length == 0)
				{
					return dest;
				}
				var retCancelamento = new nfsetipos.RetCancelamento();
				retCancelamento.NfseCancelamento = new tcCancelamentoNfse[1];
				retCancelamento.NfseCancelamento[0] = new tcCancelamentoNfse();
				retCancelamento.NfseCancelamento[0].versao = "2.03";

				var dest_conf = new tcConfirmacaoCancelamento();

				// The cast requires NfseCancelamento to be a single tcCancelamentoNfse, and
				// Confirmacao must not be null. Pedido and its inner parts are copied only when
				// present, while DataHora is copied in any case.
				var orig_canc = (nfse_tiplan203_rtc.tcCancelamentoNfse)respCancelamento.NfseCancelamento;
				var orig_conf = orig_canc.Confirmacao;
				var orig_ped = orig_conf.Pedido;
				if (orig_ped != null)
				{
					if (orig_ped.InfPedidoCancelamento != null)
					{
						dest_conf.Pedido = new tcPedidoCancelamento();
						dest_conf.Pedido.InfPedidoCancelamento = new tcInfPedidoCancelamento();

						var dest_ped = dest_conf.Pedido.InfPedidoCancelamento;
						var orig_infped = orig_ped.InfPedidoCancelamento;
						dest_ped.Id = orig_infped.Id;
						dest_ped.CodigoCancelamento = orig_infped.CodigoCancelamento;
						dest_ped.CodigoCancelamentoSpecified = true;

						if (orig_infped.IdentificacaoNfse != null)
						{
							dest_ped.IdentificacaoNfse = new tcIdentificacaoNfse();
							if (orig_infped.IdentificacaoNfse.CpfCnpj != null)
							{
								dest_ped.IdentificacaoNfse.CpfCnpj = new tcCpfCnpj();
								// The pedido's CpfCnpj is always tagged as Cnpj, whatever kind the
								// reply used.
								dest_ped.IdentificacaoNfse.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cnpj;
								dest_ped.IdentificacaoNfse.CpfCnpj.Item = orig_infped.IdentificacaoNfse.CpfCnpj.Item;
							}
							dest_ped.IdentificacaoNfse.InscricaoMunicipal = orig_infped.IdentificacaoNfse.InscricaoMunicipal;
							dest_ped.IdentificacaoNfse.CodigoMunicipio = orig_infped.IdentificacaoNfse.CodigoMunicipio;
							dest_ped.IdentificacaoNfse.Numero = orig_infped.IdentificacaoNfse.Numero;
						}
					}
				}
				dest_conf.DataHora = orig_conf.DataHora;

				retCancelamento.NfseCancelamento[0].Confirmacao = dest_conf;

				dest.Item = retCancelamento;
			}
			return dest;
		}

		/// <summary>
		/// Copies Codigo, Mensagem and Correcao of each message in order. A null or empty source
		/// list returns early and leaves dest.MensagemRetorno as it was, which is null for a fresh
		/// list.
		/// </summary>
		private void ConverteListaMensagemRetorno(nfse_tiplan203_rtc.ListaMensagemRetorno orig, ListaMensagemRetorno dest)
		{
			if (orig.MensagemRetorno == null || orig.MensagemRetorno.Length == 0)
				return;
			dest.MensagemRetorno = new nfsetipos.tcMensagemRetorno[orig.MensagemRetorno.Length];
			for (int i = 0; i < orig.MensagemRetorno.Length; i++)
			{
				dest.MensagemRetorno[i] = new tcMensagemRetorno();
				dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
				dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
				dest.MensagemRetorno[i].Correcao = orig.MensagemRetorno[i].Correcao;
			}
		}

		/// <summary>
		/// Works like ConverteListaMensagemRetorno but per RPS: each message's IdentificacaoRps
		/// must be non-null, and no Correcao is copied.
		/// </summary>
		private void ConverteListaMensagemRetornoLote(nfse_tiplan203_rtc.ListaMensagemRetornoLote orig, ListaMensagemRetornoLote dest)
		{
			if (orig.MensagemRetorno == null || orig.MensagemRetorno.Length == 0) return;
			dest.MensagemRetorno = new nfsetipos.tcMensagemRetornoLote[orig.MensagemRetorno.Length];
			for (int i = 0; i < orig.MensagemRetorno.Length; i++)
			{
				dest.MensagemRetorno[i] = new tcMensagemRetornoLote();

				dest.MensagemRetorno[i].IdentificacaoRps = new tcIdentificacaoRps();
				dest.MensagemRetorno[i].IdentificacaoRps.Numero = orig.MensagemRetorno[i].IdentificacaoRps.Numero;
				dest.MensagemRetorno[i].IdentificacaoRps.Serie = orig.MensagemRetorno[i].IdentificacaoRps.Serie;
				dest.MensagemRetorno[i].IdentificacaoRps.Tipo = orig.MensagemRetorno[i].IdentificacaoRps.Tipo;

				dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
				dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
			}
		}

		/// <summary>
		/// Fills a caller-owned tcInfNfse from the schema note, header data first. If the note has
		/// no DeclaracaoPrestacaoServico, it returns right after OrgaoGerador and leaves the
		/// declaration null. NfseSubstituida and OutrasInformacoes are always cleared, and
		/// Intermediario and ConstrucaoCivil are cleared whenever a declaration is built.
		/// </summary>
		private void ConverteNfse(nfse_tiplan203_rtc.tcInfNfse nfseOrig, tcInfNfse nfseDest)
		{
			nfseDest.Id = nfseOrig.Id;
			nfseDest.Numero = nfseOrig.Numero;
			nfseDest.CodigoVerificacao = nfseOrig.CodigoVerificacao;
			nfseDest.DataEmissao = nfseOrig.DataEmissao;
			nfseDest.NfseSubstituida = null;
			nfseDest.OutrasInformacoes = null;

            if (nfseOrig.ValoresNfse != null) 
			{
				nfseDest.ValoresNfse = new nfsetipos.tcValoresNfse();
                
                nfseDest.ValoresNfse.BaseCalculo = nfseOrig.ValoresNfse.BaseCalculo;
				nfseDest.ValoresNfse.BaseCalculoSpecified = nfseOrig.ValoresNfse.BaseCalculoSpecified;
				nfseDest.ValoresNfse.Aliquota = nfseOrig.ValoresNfse.Aliquota;
				nfseDest.ValoresNfse.AliquotaSpecified = nfseOrig.ValoresNfse.AliquotaSpecified;
				nfseDest.ValoresNfse.ValorIss = nfseOrig.ValoresNfse.ValorIss;
				nfseDest.ValoresNfse.ValorIssSpecified = nfseOrig.ValoresNfse.ValorIssSpecified;
                nfseDest.ValoresNfse.ValorLiquidoNfse = nfseOrig.ValoresNfse.ValorLiquidoNfse;
			}

			nfseDest.ValorCredito = nfseOrig.ValorCredito;
			nfseDest.ValorCreditoSpecified = nfseOrig.ValorCreditoSpecified;

            // PrestadorServico must be present. Uf is turned into its enum name, and CodigoPais
            // goes through int.Parse, which throws on null or non-numeric text.
            if (nfseOrig.PrestadorServico.Endereco != null) 
			{
				nfseDest.EnderecoPrestadorServico = new nfsetipos.tcEndereco();
                nfseDest.EnderecoPrestadorServico.Endereco= nfseOrig.PrestadorServico.Endereco.Endereco;
				nfseDest.EnderecoPrestadorServico.Numero = nfseOrig.PrestadorServico.Endereco.Numero;
				nfseDest.EnderecoPrestadorServico.Complemento = nfseOrig.PrestadorServico.Endereco.Complemento;
				nfseDest.EnderecoPrestadorServico.Bairro = nfseOrig.PrestadorServico.Endereco.Bairro;
				nfseDest.EnderecoPrestadorServico.CodigoMunicipioSpecified = nfseOrig.PrestadorServico.Endereco.CodigoMunicipioSpecified;
				nfseDest.EnderecoPrestadorServico.CodigoMunicipio = nfseOrig.PrestadorServico.Endereco.CodigoMunicipio;
				nfseDest.EnderecoPrestadorServico.Uf = nfseOrig.PrestadorServico.Endereco.Uf.ToString();
				nfseDest.EnderecoPrestadorServico.CodigoPais = int.Parse(nfseOrig.PrestadorServico.Endereco.CodigoPais);
				nfseDest.EnderecoPrestadorServico.Cep = nfseOrig.PrestadorServico.Endereco.Cep;
			}

            if (nfseOrig.OrgaoGerador != null) 
			{
				nfseDest.OrgaoGerador = new nfsetipos.tcIdentificacaoOrgaoGerador();
				nfseDest.OrgaoGerador.CodigoMunicipio = nfseOrig.OrgaoGerador.CodigoMunicipio;
				nfseDest.OrgaoGerador.Uf = nfseOrig.OrgaoGerador.Uf.ToString();
			}

            if (nfseOrig.DeclaracaoPrestacaoServico == null) return;

			nfseDest.DeclaracaoPrestacaoServico = new nfsetipos.tcDeclaracaoPrestacaoServico();
			nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico = new nfsetipos.tcInfDeclaracaoPrestacaoServico();

            var dest_InfDecPrestSer = nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;
			var orig_InfDecPrestSer = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;

			dest_InfDecPrestSer.Rps = new tcInfRps();
			dest_InfDecPrestSer.Rps.IdentificacaoRps = new tcIdentificacaoRps();
			dest_InfDecPrestSer.Rps.IdentificacaoRps.Numero = orig_InfDecPrestSer.Rps.IdentificacaoRps.Numero;
			dest_InfDecPrestSer.Rps.IdentificacaoRps.Serie = orig_InfDecPrestSer.Rps.IdentificacaoRps.Serie;
			dest_InfDecPrestSer.Rps.IdentificacaoRps.Tipo = orig_InfDecPrestSer.Rps.IdentificacaoRps.Tipo;
			dest_InfDecPrestSer.Rps.DataEmissao = orig_InfDecPrestSer.Rps.DataEmissao;
			// Status is set to 1 regardless of the source RPS status.
			dest_InfDecPrestSer.Rps.Status = 1;
			dest_InfDecPrestSer.Rps.RpsSubstituido = null;

			dest_InfDecPrestSer.Competencia = orig_InfDecPrestSer.Competencia;
			
			// Servico and its Valores are each mapped only when present in the source note.
			if (orig_InfDecPrestSer.Servico != null) 
			{
				dest_InfDecPrestSer.Servico = new nfsetipos.tcDadosServico();

				var dest_Servico = dest_InfDecPrestSer.Servico;
				var orig_Servico = orig_InfDecPrestSer.Servico;

				if (orig_Servico.Valores != null) 
				{
					dest_InfDecPrestSer.Servico.Valores = new tcValoresDeclaracaoServico();
					var dest_ValoresDecServ = dest_Servico.Valores;
					var orig_ValoresDecServ = orig_Servico.Valores;
					dest_ValoresDecServ.ValorServicos = orig_ValoresDecServ.ValorServicos;
					dest_ValoresDecServ.ValorDeducoesSpecified = orig_ValoresDecServ.ValorDeducoesSpecified;
					dest_ValoresDecServ.ValorDeducoes = orig_ValoresDecServ.ValorDeducoes;
					dest_ValoresDecServ.ValorPisSpecified = orig_ValoresDecServ.ValorPisSpecified;
					dest_ValoresDecServ.ValorPis = orig_ValoresDecServ.ValorPis;
					dest_ValoresDecServ.ValorCofinsSpecified = orig_ValoresDecServ.ValorCofinsSpecified;
					dest_ValoresDecServ.ValorCofins = orig_ValoresDecServ.ValorCofins;
					dest_ValoresDecServ.ValorInssSpecified = orig_ValoresDecServ.ValorInssSpecified;
					dest_ValoresDecServ.ValorInss = orig_ValoresDecServ.ValorInss;
					dest_ValoresDecServ.ValorIrSpecified = orig_ValoresDecServ.ValorIrSpecified;
					dest_ValoresDecServ.ValorIr = orig_ValoresDecServ.ValorIr;
					dest_ValoresDecServ.ValorCsllSpecified = orig_ValoresDecServ.ValorCsllSpecified;
					dest_ValoresDecServ.ValorCsll = orig_ValoresDecServ.ValorCsll;
					dest_ValoresDecServ.OutrasRetencoesSpecified = orig_ValoresDecServ.OutrasRetencoesSpecified;
					dest_ValoresDecServ.OutrasRetencoes = orig_ValoresDecServ.OutrasRetencoes;
					// ValorIss is copied but marked as not specified, so it is left out if the
					// converted note is serialized.
					dest_ValoresDecServ.ValorIssSpecified = false;
					dest_ValoresDecServ.ValorIss = orig_ValoresDecServ.ValorIss;
					dest_ValoresDecServ.AliquotaSpecified = orig_ValoresDecServ.AliquotaSpecified;
					dest_ValoresDecServ.Aliquota = orig_ValoresDecServ.Aliquota / 100;// não usa os 2 decimais, usa como se fosse 0,0333, porém era passado como ,33;
					dest_ValoresDecServ.DescontoIncondicionadoSpecified = orig_ValoresDecServ.DescontoIncondicionadoSpecified;
					dest_ValoresDecServ.DescontoIncondicionado = orig_ValoresDecServ.DescontoIncondicionado;
					dest_ValoresDecServ.DescontoCondicionadoSpecified = orig_ValoresDecServ.DescontoCondicionadoSpecified;
					dest_ValoresDecServ.DescontoCondicionado = orig_ValoresDecServ.DescontoCondicionado;
				}

				dest_Servico.IssRetido = orig_Servico.IssRetido;
				dest_Servico.ResponsavelRetencaoSpecified = orig_Servico.ResponsavelRetencaoSpecified;
				dest_Servico.ResponsavelRetencao = orig_Servico.ResponsavelRetencao;
				// ItemListaServico goes back to the dotted code: member "Item0702" gives "07.02".
				dest_Servico.ItemListaServico = orig_Servico.ItemListaServico.ToString().Substring(4).Insert(2, ".");
				// The CNAE setting is looked up by the CpfCnpj of PrestadorServico's
				// IdentificacaoPrestador, which must therefore be present.
				if (Funcoes.FunGenericas.BuscaComplementosConfigurador(nfseOrig.PrestadorServico.IdentificacaoPrestador.CpfCnpj.Item, "enviaCNAE").Trim().ToLower().Equals("nao")) dest_Servico.CodigoCnaeSpecified = false;
				else dest_Servico.CodigoCnaeSpecified = orig_Servico.CodigoCnaeSpecified;
				dest_Servico.CodigoCnae = orig_Servico.CodigoCnae;
				dest_Servico.CodigoTributacaoMunicipio = orig_Servico.CodigoTributacaoMunicipio;
				dest_Servico.Discriminacao = orig_Servico.Discriminacao;
				dest_Servico.CodigoMunicipio = orig_Servico.CodigoMunicipio;
				dest_Servico.CodigoPais = orig_Servico.CodigoPais;
				dest_Servico.ExigibilidadeISS = orig_Servico.ExigibilidadeISS;
				dest_Servico.MunicipioIncidenciaSpecified = orig_Servico.MunicipioIncidenciaSpecified;
				dest_Servico.MunicipioIncidencia = orig_Servico.MunicipioIncidencia;
				dest_Servico.NumeroProcesso = orig_Servico.NumeroProcesso;
			}

			if (orig_InfDecPrestSer.Prestador != null) 
			{
				dest_InfDecPrestSer.Prestador = new tcIdentificacaoPrestador();
				dest_InfDecPrestSer.Prestador.CpfCnpj = new nfsetipos.tcCpfCnpj();
				// The provider is always tagged as Cnpj here, even for a CPF, while the tomador
				// below keeps its original kind.
				dest_InfDecPrestSer.Prestador.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cnpj;
				dest_InfDecPrestSer.Prestador.CpfCnpj.Item = orig_InfDecPrestSer.Prestador.CpfCnpj.Item;
				dest_InfDecPrestSer.Prestador.InscricaoMunicipal = orig_InfDecPrestSer.Prestador.InscricaoMunicipal;
			}

            if (orig_InfDecPrestSer.Tomador != null) 
			{
				dest_InfDecPrestSer.Tomador = new nfsetipos.tcDadosTomador();
				// When Tomador exists, its IdentificacaoTomador and CpfCnpj are read without null
				// checks, so both must be present.
				dest_InfDecPrestSer.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();
				dest_InfDecPrestSer.Tomador.IdentificacaoTomador.CpfCnpj = new nfsetipos.tcCpfCnpj();				
				dest_InfDecPrestSer.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = orig_InfDecPrestSer.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName == nfse_tiplan203_rtc.ItemChoiceType.Cnpj ? nfsetipos.ItemChoiceType.Cnpj : nfsetipos.ItemChoiceType.Cpf;
                dest_InfDecPrestSer.Tomador.IdentificacaoTomador.CpfCnpj.Item = orig_InfDecPrestSer.Tomador.IdentificacaoTomador.CpfCnpj.Item;
				dest_InfDecPrestSer.Tomador.IdentificacaoTomador.InscricaoMunicipal = orig_InfDecPrestSer.Tomador.IdentificacaoTomador.InscricaoMunicipal;
				dest_InfDecPrestSer.Tomador.RazaoSocial = orig_InfDecPrestSer.Tomador.RazaoSocial;

				if (orig_InfDecPrestSer.Tomador.Endereco != null) {
					dest_InfDecPrestSer.Tomador.Endereco = new tcEndereco();
					dest_InfDecPrestSer.Tomador.Endereco.Endereco = orig_InfDecPrestSer.Tomador.Endereco.Endereco;
					dest_InfDecPrestSer.Tomador.Endereco.Numero = orig_InfDecPrestSer.Tomador.Endereco.Numero;
					dest_InfDecPrestSer.Tomador.Endereco.Complemento = orig_InfDecPrestSer.Tomador.Endereco.Complemento;
					dest_InfDecPrestSer.Tomador.Endereco.Bairro = orig_InfDecPrestSer.Tomador.Endereco.Bairro;
					dest_InfDecPrestSer.Tomador.Endereco.CodigoMunicipioSpecified = orig_InfDecPrestSer.Tomador.Endereco.CodigoMunicipioSpecified;
					dest_InfDecPrestSer.Tomador.Endereco.CodigoMunicipio = orig_InfDecPrestSer.Tomador.Endereco.CodigoMunicipio;
					dest_InfDecPrestSer.Tomador.Endereco.Uf = orig_InfDecPrestSer.Tomador.Endereco.Uf.ToString();
					// The country goes through int.Parse and the Cep is turned into text; a
					// missing country code throws.
					dest_InfDecPrestSer.Tomador.Endereco.CodigoPais = int.Parse(orig_InfDecPrestSer.Tomador.Endereco.CodigoPais);
					dest_InfDecPrestSer.Tomador.Endereco.Cep = orig_InfDecPrestSer.Tomador.Endereco.Cep.ToString();
				}

				if (orig_InfDecPrestSer.Tomador.Contato != null)
				{
					dest_InfDecPrestSer.Tomador.Contato = new tcContato();
					dest_InfDecPrestSer.Tomador.Contato.Email = orig_InfDecPrestSer.Tomador.Contato.Email;
					dest_InfDecPrestSer.Tomador.Contato.Telefone = orig_InfDecPrestSer.Tomador.Contato.Telefone;
				}
			}

			nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Intermediario = null;
			nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.ConstrucaoCivil = null;
			nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.RegimeEspecialTributacaoSpecified = orig_InfDecPrestSer.RegimeEspecialTributacaoSpecified;
			nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.RegimeEspecialTributacao = orig_InfDecPrestSer.RegimeEspecialTributacao;
			nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.OptanteSimplesNacional = orig_InfDecPrestSer.OptanteSimplesNacional;
			nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.IncentivoFiscal = orig_InfDecPrestSer.IncentivoFiscal;
		}

		/// <summary>
		/// Translates the dotted service-list code to the schema enum by exact string match, with
		/// no trimming or normalisation. Any code without a case, null included, returns Item0101
		/// instead of failing. ConverteNfse applies the reverse step by cutting the enum name.
		/// </summary>
		public tsItemListaServico RetornaItemLista(string itemlista)
		{
			switch (itemlista)
			{
				case "01.01": return tsItemListaServico.Item0101;
				case "01.02": return tsItemListaServico.Item0102;
				case "01.03": return tsItemListaServico.Item0103;
				case "01.04": return tsItemListaServico.Item0104;
				case "01.05": return tsItemListaServico.Item0105;
				case "01.06": return tsItemListaServico.Item0106;
				case "01.07": return tsItemListaServico.Item0107;
				case "01.08": return tsItemListaServico.Item0108;
				case "02.01": return tsItemListaServico.Item0201;
				case "03.02": return tsItemListaServico.Item0302;
				case "03.03": return tsItemListaServico.Item0303;
				case "03.04": return tsItemListaServico.Item0304;
				case "03.05": return tsItemListaServico.Item0305;
				case "04.01": return tsItemListaServico.Item0401;
				case "04.02": return tsItemListaServico.Item0402;
				case "04.03": return tsItemListaServico.Item0403;
				case "04.04": return tsItemListaServico.Item0404;
				case "04.05": return tsItemListaServico.Item0405;
				case "04.06": return tsItemListaServico.Item0406;
				case "04.07": return tsItemListaServico.Item0407;
				case "04.08": return tsItemListaServico.Item0408;
				case "04.09": return tsItemListaServico.Item0409;
				case "04.10": return tsItemListaServico.Item0410;
				case "04.11": return tsItemListaServico.Item0411;
				case "04.12": return tsItemListaServico.Item0412;
				case "04.13": return tsItemListaServico.Item0413;
				case "04.14": return tsItemListaServico.Item0414;
				case "04.15": return tsItemListaServico.Item0415;
				case "04.16": return tsItemListaServico.Item0416;
				case "04.17": return tsItemListaServico.Item0417;
				case "04.18": return tsItemListaServico.Item0418;
				case "04.19": return tsItemListaServico.Item0419;
				case "04.20": return tsItemListaServico.Item0420;
				case "04.21": return tsItemListaServico.Item0421;
				case "04.22": return tsItemListaServico.Item0422;
				case "04.23": return tsItemListaServico.Item0423;
				case "05.01": return tsItemListaServico.Item0501;
				case "05.02": return tsItemListaServico.Item0502;
				case "05.03": return tsItemListaServico.Item0503;
				case "05.04": return tsItemListaServico.Item0504;
				case "05.05": return tsItemListaServico.Item0505;
				case "05.06": return tsItemListaServico.Item0506;
				case "05.07": return tsItemListaServico.Item0507;
				case "05.08": return tsItemListaServico.Item0508;
				case "05.09": return tsItemListaServico.Item0509;
				case "06.01": return tsItemListaServico.Item0601;
				case "06.02": return tsItemListaServico.Item0602;
				case "06.03": return tsItemListaServico.Item0603;
				case "06.04": return tsItemListaServico.Item0604;
				case "06.05": return tsItemListaServico.Item0605;
				case "07.01": return tsItemListaServico.Item0701;
				case "07.02": return tsItemListaServico.Item0702;
				case "07.03": return tsItemListaServico.Item0703;
				case "07.04": return tsItemListaServico.Item0704;
				case "07.05": return tsItemListaServico.Item0705;
				case "07.06": return tsItemListaServico.Item0706;
				case "07.07": return tsItemListaServico.Item0707;
				case "07.08": return tsItemListaServico.Item0708;
				case "07.09": return tsItemListaServico.Item0709;
				case "07.10": return tsItemListaServico.Item0710;
				case "07.11": return tsItemListaServico.Item0711;
				case "07.12": return tsItemListaServico.Item0712;
				case "07.13": return tsItemListaServico.Item0713;
				case "07.16": return tsItemListaServico.Item0716;
				case "07.17": return tsItemListaServico.Item0717;
				case "07.18": return tsItemListaServico.Item0718;
				case "07.19": return tsItemListaServico.Item0719;
				case "07.20": return tsItemListaServico.Item0720;
				case "07.21": return tsItemListaServico.Item0721;
				case "07.22": return tsItemListaServico.Item0722;
				case "08.01": return tsItemListaServico.Item0801;
				case "08.02": return tsItemListaServico.Item0802;
				case "09.01": return tsItemListaServico.Item0901;
				case "09.02": return tsItemListaServico.Item0902;
				case "09.03": return tsItemListaServico.Item0903;
				case "10.01": return tsItemListaServico.Item1001;
				case "10.02": return tsItemListaServico.Item1002;
				case "10.03": return tsItemListaServico.Item1003;
				case "10.04": return tsItemListaServico.Item1004;
				case "10.05": return tsItemListaServico.Item1005;
				case "10.06": return tsItemListaServico.Item1006;
				case "10.07": return tsItemListaServico.Item1007;
				case "10.08": return tsItemListaServico.Item1008;
				case "10.09": return tsItemListaServico.Item1009;
				case "10.10": return tsItemListaServico.Item1010;
				case "11.01": return tsItemListaServico.Item1101;
				case "11.02": return tsItemListaServico.Item1102;
				case "11.03": return tsItemListaServico.Item1103;
				case "11.04": return tsItemListaServico.Item1104;
				case "12.01": return tsItemListaServico.Item1201;
				case "12.02": return tsItemListaServico.Item1202;
				case "12.03": return tsItemListaServico.Item1203;
				case "12.04": return tsItemListaServico.Item1204;
				case "12.05": return tsItemListaServico.Item1205;
				case "12.06": return tsItemListaServico.Item1206;
				case "12.07": return tsItemListaServico.Item1207;
				case "12.08": return tsItemListaServico.Item1208;
				case "12.09": return tsItemListaServico.Item1209;
				case "12.10": return tsItemListaServico.Item1210;
				case "12.11": return tsItemListaServico.Item1211;
				case "12.12": return tsItemListaServico.Item1212;
				case "12.13": return tsItemListaServico.Item1213;
				case "12.14": return tsItemListaServico.Item1214;
				case "12.15": return tsItemListaServico.Item1215;
				case "12.16": return tsItemListaServico.Item1216;
				case "12.17": return tsItemListaServico.Item1217;
				case "13.02": return tsItemListaServico.Item1302;
				case "13.03": return tsItemListaServico.Item1303;
				case "13.04": return tsItemListaServico.Item1304;
				case "13.05": return tsItemListaServico.Item1305;
				case "14.01": return tsItemListaServico.Item1401;
				case "14.02": return tsItemListaServico.Item1402;
				case "14.03": return tsItemListaServico.Item1403;
				case "14.04": return tsItemListaServico.Item1404;
				case "14.05": return tsItemListaServico.Item1405;
				case "14.06": return tsItemListaServico.Item1406;
				case "14.07": return tsItemListaServico.Item1407;
				case "14.08": return tsItemListaServico.Item1408;
				case "14.09": return tsItemListaServico.Item1409;
				case "14.10": return tsItemListaServico.Item1410;
				case "14.11": return tsItemListaServico.Item1411;
				case "14.12": return tsItemListaServico.Item1412;
				case "14.13": return tsItemListaServico.Item1413;
				case "15.01": return tsItemListaServico.Item1501;
				case "15.02": return tsItemListaServico.Item1502;
				case "15.03": return tsItemListaServico.Item1503;
				case "15.04": return tsItemListaServico.Item1504;
				case "15.05": return tsItemListaServico.Item1505;
				case "15.06": return tsItemListaServico.Item1506;
				case "15.07": return tsItemListaServico.Item1507;
				case "15.08": return tsItemListaServico.Item1508;
				case "15.09": return tsItemListaServico.Item1509;
				case "15.10": return tsItemListaServico.Item1510;
				case "15.11": return tsItemListaServico.Item1511;
				case "15.12": return tsItemListaServico.Item1512;
				case "15.13": return tsItemListaServico.Item1513;
				case "15.14": return tsItemListaServico.Item1514;
				case "15.15": return tsItemListaServico.Item1515;
				case "15.16": return tsItemListaServico.Item1516;
				case "15.17": return tsItemListaServico.Item1517;
				case "15.18": return tsItemListaServico.Item1518;
				case "16.01": return tsItemListaServico.Item1601;
				case "17.01": return tsItemListaServico.Item1701;
				case "17.02": return tsItemListaServico.Item1702;
				case "17.03": return tsItemListaServico.Item1703;
				case "17.04": return tsItemListaServico.Item1704;
				case "17.05": return tsItemListaServico.Item1705;
				case "17.06": return tsItemListaServico.Item1706;
				case "17.08": return tsItemListaServico.Item1708;
				case "17.09": return tsItemListaServico.Item1709;
				case "17.10": return tsItemListaServico.Item1710;
				case "17.11": return tsItemListaServico.Item1711;
				case "17.12": return tsItemListaServico.Item1712;
				case "17.13": return tsItemListaServico.Item1713;
				case "17.14": return tsItemListaServico.Item1714;
				case "17.15": return tsItemListaServico.Item1715;
				case "17.16": return tsItemListaServico.Item1716;
				case "17.17": return tsItemListaServico.Item1717;
				case "17.18": return tsItemListaServico.Item1718;
				case "17.19": return tsItemListaServico.Item1719;
				case "17.20": return tsItemListaServico.Item1720;
				case "17.21": return tsItemListaServico.Item1721;
				case "17.22": return tsItemListaServico.Item1722;
				case "17.23": return tsItemListaServico.Item1723;
				case "17.24": return tsItemListaServico.Item1724;
				case "18.01": return tsItemListaServico.Item1801;
				case "19.01": return tsItemListaServico.Item1901;
				case "20.01": return tsItemListaServico.Item2001;
				case "20.02": return tsItemListaServico.Item2002;
				case "20.03": return tsItemListaServico.Item2003;
				case "21.01": return tsItemListaServico.Item2101;
				case "22.01": return tsItemListaServico.Item2201;
				case "23.01": return tsItemListaServico.Item2301;
				case "24.01": return tsItemListaServico.Item2401;
				case "25.01": return tsItemListaServico.Item2501;
				case "25.02": return tsItemListaServico.Item2502;
				case "25.03": return tsItemListaServico.Item2503;
				case "25.04": return tsItemListaServico.Item2504;
				case "26.01": return tsItemListaServico.Item2601;
				case "27.01": return tsItemListaServico.Item2701;
				case "28.01": return tsItemListaServico.Item2801;
				case "29.01": return tsItemListaServico.Item2901;
				case "30.01": return tsItemListaServico.Item3001;
				case "31.01": return tsItemListaServico.Item3101;
				case "32.01": return tsItemListaServico.Item3201;
				case "33.01": return tsItemListaServico.Item3301;
				case "34.01": return tsItemListaServico.Item3401;
				case "35.01": return tsItemListaServico.Item3501;
				case "36.01": return tsItemListaServico.Item3601;
				case "37.01": return tsItemListaServico.Item3701;
				case "38.01": return tsItemListaServico.Item3801;
				case "39.01": return tsItemListaServico.Item3901;
				case "40.01": return tsItemListaServico.Item4001;
				default: return tsItemListaServico.Item0101;
			}
		}
		
		/// <summary>
		/// Compares the upper-cased text with each state code in turn, without trimming. " SP",
		/// empty text or a full state name fall to DF, and a null argument throws
		/// NullReferenceException.
		/// </summary>
		public tsUf SelecionaUF(string estado)
		{
            if (estado.ToUpper().Equals("AC")) return tsUf.AC;
            else if (estado.ToUpper().Equals("AL")) return tsUf.AL;
            else if (estado.ToUpper().Equals("AM")) return tsUf.AM;
            else if (estado.ToUpper().Equals("AP")) return tsUf.AP;
            else if (estado.ToUpper().Equals("BA")) return tsUf.BA;
            else if (estado.ToUpper().Equals("CE")) return tsUf.CE;
            else if (estado.ToUpper().Equals("DF")) return tsUf.DF;
            else if (estado.ToUpper().Equals("ES")) return tsUf.ES;
            else if (estado.ToUpper().Equals("GO")) return tsUf.GO;
            else if (estado.ToUpper().Equals("MA")) return tsUf.MA;
            else if (estado.ToUpper().Equals("MG")) return tsUf.MG;
            else if (estado.ToUpper().Equals("MS")) return tsUf.MS;
            else if (estado.ToUpper().Equals("MT")) return tsUf.MT;
            else if (estado.ToUpper().Equals("PA")) return tsUf.PA;
            else if (estado.ToUpper().Equals("PB")) return tsUf.PB;
            else if (estado.ToUpper().Equals("PE")) return tsUf.PE;
            else if (estado.ToUpper().Equals("PI")) return tsUf.PI;
            else if (estado.ToUpper().Equals("PR")) return tsUf.PR;
            else if (estado.ToUpper().Equals("RJ")) return tsUf.RJ;
            else if (estado.ToUpper().Equals("RN")) return tsUf.RN;
            else if (estado.ToUpper().Equals("RO")) return tsUf.RO;
            else if (estado.ToUpper().Equals("RR")) return tsUf.RR;
            else if (estado.ToUpper().Equals("RS")) return tsUf.RS;
            else if (estado.ToUpper().Equals("SC")) return tsUf.SC;
            else if (estado.ToUpper().Equals("SE")) return tsUf.SE;
            else if (estado.ToUpper().Equals("SP")) return tsUf.SP;
            else if (estado.ToUpper().Equals("TO")) return tsUf.TO;
            else return tsUf.DF;
		}

		/// <summary>
		/// Builds a minimal CompNfse fragment from the first matching element of each kind in the
		/// reply. Numero, DataEmissao and CodigoVerificacao match any namespace, so the NFS-e
		/// number is the first Numero in document order. The fragment declares no namespace and
		/// takes the default one from the root that each caller wraps around it.
		/// </summary>
		private string MontaCompNfse (string respPrefeitura, string cnpj)
		{
			XmlDocument doc = Funcoes.FunGenericas.CriaXmlDocument(respPrefeitura);
			string numNFSe = "";

			XmlNodeList numero = doc.GetElementsByTagName("Numero", "*");
			// Without the namespace wildcard these lookups match the qualified name, so
			// IdentificacaoRps must appear unprefixed for idRps[0] to exist.
			XmlNodeList idRps = doc.GetElementsByTagName("IdentificacaoRps");
			XmlNodeList infPrest = doc.GetElementsByTagName("InfDeclaracaoPrestacaoServico");
			XmlNodeList dataEmiss = doc.GetElementsByTagName("DataEmissao", "*");
			XmlNodeList codVerif = doc.GetElementsByTagName("CodigoVerificacao", "*");

			numNFSe = numero[0].InnerText;
			// The first child of the first IdentificacaoRps is taken as the RPS number. A missing
			// element of any kind yields null from the list indexer and then
			// NullReferenceException: the *Orig callers turn it into E99, while in
			// BeltaroConsultarNfse it propagates.
			string numeroRps = idRps[0].ChildNodes[0].InnerText;
			// Only the number, verification code and date come from the reply, and DataEmissao is
			// reused for the RPS date and Competencia. Serie "NFe", Tipo 1, Status 0,
			// OptanteSimplesNacional 2 and IncentivoFiscal 2 are fixed, whatever the note
			// contained.
			string nfseComp = "<CompNfse><Nfse><InfNfse><Numero>" + numNFSe + "</Numero><CodigoVerificacao>" + codVerif[0].InnerText + "</CodigoVerificacao><DataEmissao>" + dataEmiss[0].InnerText + "</DataEmissao><DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>" + numeroRps + "</Numero><Serie>NFe</Serie><Tipo>1</Tipo></IdentificacaoRps><DataEmissao>" + dataEmiss[0].InnerText + "</DataEmissao> <Status>0</Status></Rps><Competencia>" + dataEmiss[0].InnerText + "</Competencia><OptanteSimplesNacional>2</OptanteSimplesNacional><IncentivoFiscal>2</IncentivoFiscal></InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse>";
			return nfseComp;
		}

		/// <summary>
		/// Converts a raw lot reply. Any MensagemRetorno makes it an error reply; otherwise it is
		/// treated as a note and rebuilt with MontaCompNfse. Every failure, including a parse error
		/// or missing elements, yields Situacao 1 with E99.
		/// </summary>
		public string ConverteConsultarLoteRpsRespostaOrig(string respPref, BeltaroConsultarLoteRpsEnvio envio)
		{
			string xml = "";

			try
			{
                XmlDocument doc = new XmlDocument();
                XmlNodeList mensagemRetornos = null;

                // If the reply does not parse, it is retried once with an XML declaration
                // prefixed, and a second failure reaches the outer catch.
                try
                {
                    doc.LoadXml(respPref);
                }
                catch
                {
                    respPref = "<?xml version=\"1.0\"?>" + respPref;
                    doc.LoadXml(respPref);
                }

                mensagemRetornos = doc.GetElementsByTagName("MensagemRetorno", "*");

                if (mensagemRetornos != null && mensagemRetornos.Count > 0)
                {
                    //MONTA MENSAGENS RETORNADAS
                    string mensagemRetorno = "";
                    // Situacao starts at 3 and becomes 2 when any message code is E92, E180 or
                    // E861, and it stays 2 for the remaining messages. Codes are compared exactly,
                    // without trimming.
                    string situacao = "3";
                    foreach (XmlNode node in mensagemRetornos)
                    {
                        string correcao = "";
                        // Children are taken by position, not by name. Correcao is read only when
                        // a third child exists and written only when its text is non-empty, so a
                        // message with two children yields just Codigo and Mensagem.
                        if (node.ChildNodes.Count > 2)
                            correcao = node.ChildNodes.Item(2).InnerText;
                        mensagemRetorno = mensagemRetorno + "<MensagemRetorno><Codigo>" + node.ChildNodes.Item(0).InnerText + "</Codigo><Mensagem>" + node.ChildNodes.Item(1).InnerText + "</Mensagem>";
                        if (correcao != "")
                        {
                            mensagemRetorno = mensagemRetorno + "<Correcao>" + correcao + "</Correcao>";
                        }
                        mensagemRetorno += "</MensagemRetorno>";
                        if (node.ChildNodes.Item(0).InnerText.Equals("E92") || node.ChildNodes.Item(0).InnerText.Equals("E180") || node.ChildNodes.Item(0).InnerText.Equals("E861"))
                            situacao = "2";
                    }
                    xml = "<ConsultarLoteRpsResposta xmlns=\"" + NAMESPACE + "\"><Situacao>" + situacao + "</Situacao><ListaMensagemRetorno>" + mensagemRetorno + "</ListaMensagemRetorno></ConsultarLoteRpsResposta>";
                }
                else
                {
                    // Without messages, the reply must contain every element MontaCompNfse reads;
                    // otherwise the resulting exception becomes the E99 reply in the catch below.
                    var compNfse = MontaCompNfse(respPref, envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item);
                    xml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarLoteRpsResposta xmlns=\"" + NAMESPACE + "\"><Situacao>4</Situacao><ListaNfse>" + compNfse + "</ListaNfse></ConsultarLoteRpsResposta>";
                }
            }
			catch (Exception e)
			{
				nfsecomum.Log.WriteLine("Nota com erro 2(catch): " + e.Message);
				xml = "<ConsultarLoteRpsResposta xmlns=\"" + NAMESPACE + "\"><Situacao>1</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_tiplan203_rtc</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>";
			}
			return xml;
		}

		/// <summary>
		/// Converts a raw RPS reply with the test reversed: any Numero element means success, and
		/// otherwise the MensagemRetorno elements are rebuilt. The parse retry and E99 fallback
		/// follow ConverteConsultarLoteRpsRespostaOrig.
		/// </summary>
		public string ConverteConsultarNfseRpsRespostaOrig(string respPref, BeltaroConsultarNfseRpsEnvio envio)
		{
			string xml = "";
			try
			{
                XmlDocument doc = new XmlDocument();
                XmlNodeList lstNumeroNota = null;

                try
                {
                    doc.LoadXml(respPref);
                }
                catch
                {
                    respPref = "<?xml version=\"1.0\"?>" + respPref;
                    doc.LoadXml(respPref);
                }

                lstNumeroNota = doc.GetElementsByTagName("Numero", "*");

                if (lstNumeroNota != null && lstNumeroNota.Count > 0)
                {
                    // The CompNfse fragment sits directly under the root, without a ListaNfse
                    // wrapper. BeltaroConsultarLoteRps finds its Numero when it re-reads this
                    // text.
                    xml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarNfseRpsResposta xmlns=\"" + NAMESPACE + "\">" + MontaCompNfse(respPref, envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item) + "</ConsultarNfseRpsResposta>";
                }
                else
                {
                    XmlNodeList mensagemRetornos = doc.GetElementsByTagName("MensagemRetorno", "*");
                    string mensagemRetorno = "";
                    foreach (XmlNode node in mensagemRetornos)
                    {
                        // Only the first two children, taken as Codigo and Mensagem, are kept and
                        // any Correcao is dropped, so the gerarNFSe path in
                        // BeltaroConsultarLoteRps finds no third child in these messages.
                        mensagemRetorno = mensagemRetorno + "<MensagemRetorno><Codigo>" + node.ChildNodes.Item(0).InnerText + "</Codigo><Mensagem>" + node.ChildNodes.Item(1).InnerText + "</Mensagem></MensagemRetorno>";
                    }
                    // With no Numero and no messages, the reply carries an empty
                    // ListaMensagemRetorno.
                    xml = "<ConsultarNfseRpsResposta xmlns=\"" + NAMESPACE + "\"><ListaMensagemRetorno>" + mensagemRetorno + "</ListaMensagemRetorno></ConsultarNfseRpsResposta>";
                }
            }
			catch (Exception e)
			{
				nfsecomum.Log.WriteLine("Nota com erro 2(catch): " + e.Message);
				xml = "<ConsultarNfseRpsResposta xmlns=\"" + NAMESPACE + "\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_tiplan203_rtc</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseRpsResposta>";
			}
			return xml;
		}
	}
}

/*
 * Sends the provider's ABRASF 2.03 queries as SOAP 1.1 document/literal calls through
 * SoapHttpClientProtocol. Each method wraps the strings nfseCabecMsg and nfseDadosMsg,
 * unqualified, in an element named after the operation in NAMESPACE. The SOAPAction is NAMESPACE
 * plus that name, and the method returns the outputXML string of the reply. The inherited Url must
 * be set before any call.
 */
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Schema;
using System.Xml.Serialization;

// Cliente SOAP 1.1 (document/literal, wrapped) do web service ABRASF 2.03 do provedor.
namespace proxy_tiplan203_rtc
{
	[WebServiceBinding(Name = "nfseSOAP", Namespace = NfseWSService.NAMESPACE)]
	public class NfseWSService : SoapHttpClientProtocol
	{
		public const string NAMESPACE = "http://nfse.abrasf.org.br/";

		[SoapDocumentMethod(NAMESPACE + "ConsultarLoteRps", RequestNamespace = NAMESPACE, ResponseNamespace = NAMESPACE, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		[return: XmlElement("outputXML", Form = XmlSchemaForm.Unqualified)]
		public string ConsultarLoteRps([XmlElement(Form = XmlSchemaForm.Unqualified)] string nfseCabecMsg, [XmlElement(Form = XmlSchemaForm.Unqualified)] string nfseDadosMsg)
		{
			// Invoke looks up the method's SOAP attributes by the name given, so that name must
			// equal the C# method name. The reply's parts come back as an object array whose
			// element 0 is outputXML.
			return (string)Invoke("ConsultarLoteRps", new object[] { nfseCabecMsg, nfseDadosMsg })[0];
		}

		[SoapDocumentMethod(NAMESPACE + "ConsultarNfsePorRps", RequestNamespace = NAMESPACE, ResponseNamespace = NAMESPACE, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		[return: XmlElement("outputXML", Form = XmlSchemaForm.Unqualified)]
		public string ConsultarNfsePorRps([XmlElement(Form = XmlSchemaForm.Unqualified)] string nfseCabecMsg, [XmlElement(Form = XmlSchemaForm.Unqualified)] string nfseDadosMsg)
		{
			return (string)Invoke("ConsultarNfsePorRps", new object[] { nfseCabecMsg, nfseDadosMsg })[0];
		}

		[SoapDocumentMethod(NAMESPACE + "ConsultarNfsePorFaixa", RequestNamespace = NAMESPACE, ResponseNamespace = NAMESPACE, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		[return: XmlElement("outputXML", Form = XmlSchemaForm.Unqualified)]
		public string ConsultarNfsePorFaixa([XmlElement(Form = XmlSchemaForm.Unqualified)] string nfseCabecMsg, [XmlElement(Form = XmlSchemaForm.Unqualified)] string nfseDadosMsg)
		{
			return (string)Invoke("ConsultarNfsePorFaixa", new object[] { nfseCabecMsg, nfseDadosMsg })[0];
		}
	}
}

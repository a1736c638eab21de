// Stand-in: the integrator library's standard ABRASF types (namespace nfsetipos), reduced to the
// members the plug-in uses. Not the real host library.
using System;

namespace nfsetipos
{
	public enum ItemChoiceType { Cnpj, Cpf }

	public enum ItemsChoiceType3 { DataRecebimento, ListaMensagemRetorno, NumeroLote, Protocolo }

	public class tcCpfCnpj
	{
		public string Item;
		public ItemChoiceType ItemElementName;
	}

	public class tcIdentificacaoPrestador
	{
		public tcCpfCnpj CpfCnpj;
		public string InscricaoMunicipal;
	}

	public class tcIdentificacaoTomador
	{
		public tcCpfCnpj CpfCnpj;
		public string InscricaoMunicipal;
	}

	public class tcIdentificacaoRps
	{
		public string Numero;
		public string Serie;
		public sbyte Tipo;
	}

	public class tcIdentificacaoNfse
	{
		public string Numero;
		public tcCpfCnpj CpfCnpj;
		public string InscricaoMunicipal;
		public int CodigoMunicipio;
	}

	public class tcEndereco
	{
		public string Endereco;
		public string Numero;
		public string Complemento;
		public string Bairro;
		public int CodigoMunicipio;
		public bool CodigoMunicipioSpecified;
		public string Uf;
		public int CodigoPais;
		public string Cep;
	}

	public class tcContato
	{
		public string Telefone;
		public string Email;
	}

	public class tcDadosTomador
	{
		public tcIdentificacaoTomador IdentificacaoTomador;
		public string RazaoSocial;
		public tcEndereco Endereco;
		public tcContato Contato;
	}

	public class tcInfRps
	{
		public string Id;
		public tcIdentificacaoRps IdentificacaoRps;
		public DateTime DataEmissao;
		public sbyte Status;
		public tcIdentificacaoRps RpsSubstituido;
	}

	public class tcValoresDeclaracaoServico
	{
		public decimal ValorServicos;
		public decimal ValorDeducoes;
		public bool ValorDeducoesSpecified;
		public decimal ValorPis;
		public bool ValorPisSpecified;
		public decimal ValorCofins;
		public bool ValorCofinsSpecified;
		public decimal ValorInss;
		public bool ValorInssSpecified;
		public decimal ValorIr;
		public bool ValorIrSpecified;
		public decimal ValorCsll;
		public bool ValorCsllSpecified;
		public decimal OutrasRetencoes;
		public bool OutrasRetencoesSpecified;
		public decimal ValorIss;
		public bool ValorIssSpecified;
		public decimal Aliquota;
		public bool AliquotaSpecified;
		public decimal DescontoIncondicionado;
		public bool DescontoIncondicionadoSpecified;
		public decimal DescontoCondicionado;
		public bool DescontoCondicionadoSpecified;
	}

	public class tcDadosServico
	{
		public tcValoresDeclaracaoServico Valores;
		public sbyte IssRetido;
		public sbyte ResponsavelRetencao;
		public bool ResponsavelRetencaoSpecified;
		public string ItemListaServico;
		public int CodigoCnae;
		public bool CodigoCnaeSpecified;
		public string CodigoTributacaoMunicipio;
		public string CodigoNbs;
		public string CST;
		public string Discriminacao;
		public int CodigoMunicipio;
		public string CodigoPais;
		public sbyte ExigibilidadeISS;
		public int MunicipioIncidencia;
		public bool MunicipioIncidenciaSpecified;
		public string NumeroProcesso;
	}

	// IBS/CBS group of the national layout (tax reform), as the host hands it on.
	public class tcIBSCBS
	{
		public string cIndOp;
		public tcValoresIBSCBS valores;
	}

	public class tcValoresIBSCBS
	{
		public tcTribIBSCBS trib;
	}

	public class tcTribIBSCBS
	{
		public tcGrupoIBSCBS gIBSCBS;
	}

	public class tcGrupoIBSCBS
	{
		public string CST;
		public string cClassTrib;
	}

	public class tcInfDeclaracaoPrestacaoServico
	{
		public tcInfRps Rps;
		public DateTime Competencia;
		public tcDadosServico Servico;
		public tcIdentificacaoPrestador Prestador;
		public tcDadosTomador Tomador;
		public object Intermediario;
		public object ConstrucaoCivil;
		public sbyte RegimeEspecialTributacao;
		public bool RegimeEspecialTributacaoSpecified;
		public sbyte OptanteSimplesNacional;
		public sbyte IncentivoFiscal;
		public tcIBSCBS IBSCBS;
	}

	public class tcDeclaracaoPrestacaoServico
	{
		public tcInfDeclaracaoPrestacaoServico InfDeclaracaoPrestacaoServico;
	}

	public class tcLoteRps
	{
		public string Id;
		public string NumeroLote;
		public tcCpfCnpj CpfCnpj;
		public string InscricaoMunicipal;
		public int QuantidadeRps;
		public tcDeclaracaoPrestacaoServico[] ListaRps;
	}

	public class tcValoresNfse
	{
		public decimal BaseCalculo;
		public bool BaseCalculoSpecified;
		public decimal Aliquota;
		public bool AliquotaSpecified;
		public decimal ValorIss;
		public bool ValorIssSpecified;
		public decimal ValorLiquidoNfse;
	}

	public class tcIdentificacaoOrgaoGerador
	{
		public int CodigoMunicipio;
		public string Uf;
	}

	public class tcInfNfse
	{
		public string Id;
		public string Numero;
		public string CodigoVerificacao;
		public DateTime DataEmissao;
		public string NfseSubstituida;
		public string OutrasInformacoes;
		public tcValoresNfse ValoresNfse;
		public decimal ValorCredito;
		public bool ValorCreditoSpecified;
		public tcEndereco EnderecoPrestadorServico;
		public tcIdentificacaoOrgaoGerador OrgaoGerador;
		public tcDeclaracaoPrestacaoServico DeclaracaoPrestacaoServico;
	}

	public class tcNfse
	{
		public string versao;
		public tcInfNfse InfNfse;
	}

	public class tcCompNfse
	{
		public tcNfse Nfse;
	}

	public class tcMensagemRetorno
	{
		public string Codigo;
		public string Mensagem;
		public string Correcao;
	}

	public class tcMensagemRetornoLote
	{
		public tcIdentificacaoRps IdentificacaoRps;
		public string Codigo;
		public string Mensagem;
	}

	public class ListaMensagemRetorno
	{
		public tcMensagemRetorno[] MensagemRetorno;
	}

	public class ListaMensagemRetornoLote
	{
		public tcMensagemRetornoLote[] MensagemRetorno;
	}

	public class tcInfPedidoCancelamento
	{
		public string Id;
		public tcIdentificacaoNfse IdentificacaoNfse;
		public sbyte CodigoCancelamento;
		public bool CodigoCancelamentoSpecified;
	}

	public class tcPedidoCancelamento
	{
		public tcInfPedidoCancelamento InfPedidoCancelamento;
	}

	public class tcConfirmacaoCancelamento
	{
		public tcPedidoCancelamento Pedido;
		public DateTime DataHora;
	}

	public class tcCancelamentoNfse
	{
		public string versao;
		public tcConfirmacaoCancelamento Confirmacao;
	}

	public class RetCancelamento
	{
		public tcCancelamentoNfse[] NfseCancelamento;
	}

	public class EnviarLoteRpsEnvio
	{
		public tcLoteRps LoteRps;
	}

	public class EnviarLoteRpsResposta
	{
		public object[] Items;
		public ItemsChoiceType3[] ItemsElementName;
	}

	public class ConsultarLoteRpsEnvio
	{
		public tcIdentificacaoPrestador Prestador;
		public string Protocolo;
	}

	public class ConsultarLoteRpsResposta
	{
		public sbyte Situacao;
		public object Item;
	}

	public class ConsultarLoteRpsRespostaListaNfse
	{
		public tcCompNfse[] CompNfse;
	}

	public class ConsultarNfseRpsEnvio
	{
		public tcIdentificacaoRps IdentificacaoRps;
		public tcIdentificacaoPrestador Prestador;
	}

	public class ConsultarNfseRpsResposta
	{
		public object Item;
	}

	public class ConsultarNfseFaixaEnvio
	{
		public tcIdentificacaoPrestador Prestador;
		public ConsultarNfseFaixaEnvioFaixa Faixa;
		public string Pagina;
	}

	public class ConsultarNfseFaixaEnvioFaixa
	{
		public string NumeroNfseInicial;
		public string NumeroNfseFinal;
	}

	public class ConsultarNfseFaixaResposta
	{
		public object Item;
	}

	public class ConsultarNfseFaixaRespostaListaNfse
	{
		public tcCompNfse[] CompNfse;
	}

	public class CancelarNfseEnvio
	{
		public tcPedidoCancelamento Pedido;
	}

	public class CancelarNfseResposta
	{
		public object Item;
	}

	// A service complement of the batch: data the ABRASF layout has no place for.
	public class ComplementoServico
	{
		public tcDadosServico Servico;
	}

	// A free field of one RPS of the batch, named by Campo.
	public class ComplementoRps
	{
		public tcIdentificacaoRps IdentificacaoRps;
		public string Campo;
		public string Valor;
	}

	public class BeltaroEnviarLoteRpsEnvio
	{
		public EnviarLoteRpsEnvio EnviarLoteRpsEnvio;
		public ComplementoServico[] ComplementoServicos;
		public ComplementoRps[] ComplementoRps;
	}

	public class BeltaroConsultarLoteRpsEnvio
	{
		public string Ambiente;
		public object Credenciais;
		public ConsultarLoteRpsEnvio ConsultarLoteRpsEnvio;
	}

	public class BeltaroConsultarNfseRpsEnvio
	{
		public string Ambiente;
		public object Credenciais;
		public ConsultarNfseRpsEnvio ConsultarNfseRpsEnvio;
	}

	public class BeltaroConsultarNfseEnvio
	{
		public ConsultarNfseFaixaEnvio ConsultarNfseFaixaEnvio;
	}

	public class BeltaroCancelarNfseEnvio
	{
		public CancelarNfseEnvio CancelarNfseEnvio;
	}
}

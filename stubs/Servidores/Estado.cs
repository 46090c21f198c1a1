// Stand-in (servidores externos): o estado que os servidores simulados guardam entre requisições
// e entre execuções — notas, eventos, lotes, protocolos, tokens, e-mails —, gravado em
// <pasta>/estado.json a cada requisição que muda algo.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Servidores
{
    public class Estado
    {
        [JsonIgnore] public string Arquivo;

        public long SequenciaRegistro;
        // SEFAZ
        public long SequenciaRecibo;
        public long SequenciaProtocolo;
        public Dictionary<string, DocumentoFiscal> NFe = new Dictionary<string, DocumentoFiscal>();
        public Dictionary<string, LoteSefaz> Recibos = new Dictionary<string, LoteSefaz>();
        public List<Inutilizacao> Inutilizacoes = new List<Inutilizacao>();
        public Dictionary<string, DocumentoFiscal> CTe = new Dictionary<string, DocumentoFiscal>();
        /// <summary>Eventos de CT-e de chaves que este SEFAZ não autorizou (ex.: desacordo do tomador).</summary>
        public Dictionary<string, List<EventoFiscal>> EventosCTeExternos = new Dictionary<string, List<EventoFiscal>>();
        // NFS-e (município e Focus usam a mesma numeração por prestador)
        public long SequenciaProtocoloNfse;
        public Dictionary<string, long> SequenciaNfse = new Dictionary<string, long>();
        public Dictionary<string, LoteRps> LotesRps = new Dictionary<string, LoteRps>();
        public List<NotaServico> NotasServico = new List<NotaServico>();
        public Dictionary<string, NotaFocus> Focus = new Dictionary<string, NotaFocus>();
        // Onvio
        public Dictionary<string, CodigoOnvio> OnvioCodigos = new Dictionary<string, CodigoOnvio>();
        public Dictionary<string, TokenOnvio> OnvioTokens = new Dictionary<string, TokenOnvio>();
        public Dictionary<string, LoteOnvio> OnvioLotes = new Dictionary<string, LoteOnvio>();
        // SMTP
        public List<EmailRecebido> Emails = new List<EmailRecebido>();

        public static Estado Carregar(string arquivo)
        {
            Estado e = null;
            if (File.Exists(arquivo))
                e = JsonConvert.DeserializeObject<Estado>(File.ReadAllText(arquivo));
            e = e ?? new Estado();
            e.Arquivo = arquivo;
            return e;
        }

        public void Salvar()
        {
            string tmp = Arquivo + ".tmp";
            File.WriteAllText(tmp, JsonConvert.SerializeObject(this, Formatting.Indented));
            if (File.Exists(Arquivo)) File.Replace(tmp, Arquivo, null);
            else File.Move(tmp, Arquivo);
        }

        /// <summary>nRec: cUF + "1" + sequência de 12 dígitos (15 dígitos).</summary>
        public string NovoRecibo(string cUF) => cUF.PadLeft(2, '0') + "1" + (++SequenciaRecibo).ToString("D12");

        /// <summary>nProt: tipo de autorizador (1) + cUF + ano (2) + sequência de 10 dígitos (15 dígitos).</summary>
        public string NovoProtocolo(string cUF) =>
            "1" + cUF.PadLeft(2, '0') + Programa.Agora.ToString("yy") + (++SequenciaProtocolo).ToString("D10");
    }

    public class DocumentoFiscal
    {
        public string Chave, Modelo, Cnpj, Serie, Numero;
        /// <summary>"autorizado", "cancelado" ou (CT-e) "encerrado".</summary>
        public string Situacao;
        public string NProt, DhRecbto, DigVal, NRec;
        public string XmlDocumento;   // o documento assinado recebido
        public string XmlProtocolo;   // protNFe / protCTe de autorização
        public List<EventoFiscal> Eventos = new List<EventoFiscal>();
    }

    public class EventoFiscal
    {
        public string Id, TpEvento, NProt, DhRegEvento, Cnpj;
        public int NSeq;
        public string XmlEvento;   // evento assinado recebido
        public string XmlRetorno;  // retEvento
    }

    public class LoteSefaz
    {
        public string NRec, CUF, DhRecbto, IdLote;
        public DateTimeOffset Recebido;
        public List<string> Protocolos = new List<string>();
    }

    public class Inutilizacao
    {
        public string Cnpj, Modelo, Serie, Ano, NProt, DhRecbto, XmlRetorno;
        public long Inicio, Fim;
    }

    public class MensagemNfse { public string Codigo, Mensagem, Correcao; }

    public class LoteRps
    {
        public string Protocolo, NumeroLote, Cnpj, InscricaoMunicipal, DataRecebimento, Titular;
        public DateTimeOffset Recebido;
        public bool Processado;
        /// <summary>ABRASF: 1 não recebido, 2 não processado, 3 processado com erro, 4 processado com sucesso.</summary>
        public int Situacao = 2;
        public List<string> Rps = new List<string>();          // InfRps recebidos
        public List<MensagemNfse> Erros = new List<MensagemNfse>();
        public List<long> Notas = new List<long>();            // números das NFS-e geradas
    }

    public class NotaServico
    {
        public string Origem;   // "abrasf" ou "focus"
        public string Cnpj, InscricaoMunicipal, CodigoVerificacao, DataEmissao, RpsNumero, RpsSerie, RpsTipo, Protocolo;
        public long Numero;
        public string XmlNfse;          // <Nfse>…</Nfse>
        public bool Cancelada;
        public string XmlCancelamento;  // <NfseCancelamento>…</NfseCancelamento>
    }

    public class NotaFocus
    {
        public string Ref, Token, Cnpj, Json, Status, CaminhoXml, CaminhoXmlCancelamento;
        public DateTimeOffset Recebido;
        public long Numero;
        public List<Dictionary<string, string>> Erros;
    }

    public class CodigoOnvio
    {
        public string Codigo, ClientId, RedirectUri;
        public DateTimeOffset Expira;
        public bool Usado;
    }

    public class TokenOnvio
    {
        public string Token, Tipo, ClientId;   // Tipo: "access" ou "refresh"
        public DateTimeOffset Expira;
        public bool Revogado;
    }

    public class LoteOnvio
    {
        public string Id, ClientId, Codigo, Mensagem;
        public DateTimeOffset Recebido;
        public List<string> Arquivos = new List<string>();
    }

    public class EmailRecebido
    {
        public string Arquivo, De, Usuario, Helo;
        public List<string> Para = new List<string>();
        public DateTimeOffset Recebido;
    }
}

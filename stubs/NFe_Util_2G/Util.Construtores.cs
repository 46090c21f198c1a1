// Stand-in da biblioteca NFe_Util_2G: construtores dos grupos XML da NF-e (MOC leiautes 1.10, 2.00, 3.10 e 4.00).
// Cada método devolve o fragmento do grupo, sem namespace, montado dos argumentos; grupos opcionais sem
// conteúdo voltam vazios. NFe201805/NFe310/NFe2G/NFe juntam os fragmentos em <NFe><infNFe> na ordem do leiaute.
using System;
using System.Linq;

namespace NFe_Util_2G
{
    public partial class Util
    {
        #region ide
        // Referências que vão no fim do <ide> (3.10/4.00) ou depois de cMunFG (1.10/2.00).
        static string Contingencia(string dhCont, string xJust) =>
            string.IsNullOrWhiteSpace(dhCont) ? "" : T("dhCont", DataHora(dhCont)) + T("xJust", xJust);

        /// <summary>&lt;ide&gt; do leiaute 4.00 (NT 2020.006, com indIntermed).</summary>
        public string identificador202006(int cUF, int cNF, string natOp, int mod, int serie, int nNF, string dhEmi, string dhSaiEnt,
            int tpNF, int idDest, string cMunFG, string NFref, int tpImp, int tpEmis, int cDV, int tpAmb, int finNFe, int indFinal,
            int indPres, int procEmi, string verProc, string dhCont, string xJust, int indIntermed)
        {
            return "<ide>" + T("cUF", cUF.ToString("00")) + T("cNF", cNF.ToString("00000000")) + T("natOp", natOp) + T("mod", mod.ToString())
                + T("serie", serie.ToString()) + T("nNF", nNF.ToString()) + T("dhEmi", DataHora(dhEmi)) + E("dhSaiEnt", DataHora(dhSaiEnt))
                + T("tpNF", tpNF.ToString()) + T("idDest", idDest.ToString()) + T("cMunFG", Dig(cMunFG)) + T("tpImp", tpImp.ToString())
                + T("tpEmis", tpEmis.ToString()) + T("cDV", cDV.ToString()) + T("tpAmb", tpAmb.ToString()) + T("finNFe", finNFe.ToString())
                + T("indFinal", indFinal.ToString()) + T("indPres", indPres.ToString())
                + (new[] { 2, 3, 4, 9 }.Contains(indPres) ? T("indIntermed", indIntermed.ToString()) : "")
                + T("procEmi", procEmi.ToString()) + T("verProc", verProc) + Contingencia(dhCont, xJust) + NFref + "</ide>";
        }

        /// <summary>&lt;ide&gt; do leiaute 3.10.</summary>
        public string identificador300(int cUF, int cNF, string natOp, int indPag, int mod, int serie, int nNF, string dhEmi, string dhSaiEnt,
            int tpNF, int idDest, string cMunFG, string NFref, int tpImp, int tpEmis, int cDV, int tpAmb, int finNFe, int indFinal,
            int indPres, int procEmi, string verProc, string dhCont, string xJust)
        {
            return "<ide>" + T("cUF", cUF.ToString("00")) + T("cNF", cNF.ToString("00000000")) + T("natOp", natOp) + T("indPag", indPag.ToString())
                + T("mod", mod.ToString()) + T("serie", serie.ToString()) + T("nNF", nNF.ToString()) + T("dhEmi", DataHora(dhEmi))
                + E("dhSaiEnt", DataHora(dhSaiEnt)) + T("tpNF", tpNF.ToString()) + T("idDest", idDest.ToString()) + T("cMunFG", Dig(cMunFG))
                + T("tpImp", tpImp.ToString()) + T("tpEmis", tpEmis.ToString()) + T("cDV", cDV.ToString()) + T("tpAmb", tpAmb.ToString())
                + T("finNFe", finNFe.ToString()) + T("indFinal", indFinal.ToString()) + T("indPres", indPres.ToString())
                + T("procEmi", procEmi.ToString()) + T("verProc", verProc) + Contingencia(dhCont, xJust) + NFref + "</ide>";
        }

        /// <summary>&lt;ide&gt; do leiaute 2.00 (dEmi/dSaiEnt/hSaiEnt).</summary>
        public string identificador2G(int cUF, int cNF, string natOp, int indPag, int mod, int serie, int nNF, DateTime dEmi, DateTime dSaiEnt,
            string hSaiEnt, int tpNF, string cMunFG, string NFref, int tpImp, int tpEmis, int cDV, int tpAmb, int finNFe, int procEmi,
            string verProc, DateTime dhCont, string xJust)
        {
            return "<ide>" + T("cUF", cUF.ToString("00")) + T("cNF", cNF.ToString("00000000")) + T("natOp", natOp) + T("indPag", indPag.ToString())
                + T("mod", mod.ToString()) + T("serie", serie.ToString()) + T("nNF", nNF.ToString()) + T("dEmi", Data(dEmi))
                + (dSaiEnt == DateTime.MinValue ? "" : T("dSaiEnt", Data(dSaiEnt))) + E("hSaiEnt", hSaiEnt) + T("tpNF", tpNF.ToString())
                + T("cMunFG", Dig(cMunFG)) + NFref + T("tpImp", tpImp.ToString()) + T("tpEmis", tpEmis.ToString()) + T("cDV", cDV.ToString())
                + T("tpAmb", tpAmb.ToString()) + T("finNFe", finNFe.ToString()) + T("procEmi", procEmi.ToString()) + T("verProc", verProc)
                + (dhCont == DateTime.MinValue ? "" : T("dhCont", DataHora(dhCont)) + T("xJust", xJust)) + "</ide>";
        }

        /// <summary>&lt;ide&gt; do leiaute 1.10 (cNF com 9 dígitos).</summary>
        public string identificador(int cUF, int cNF, string natOp, int indPag, int mod, int serie, int nNF, DateTime dEmi, DateTime dSaiEnt,
            int tpNF, string cMunFG, string NFref, int tpImp, int tpEmis, int cDV, int tpAmb, int finNFe, int procEmi, string verProc)
        {
            return "<ide>" + T("cUF", cUF.ToString("00")) + T("cNF", cNF.ToString("000000000")) + T("natOp", natOp) + T("indPag", indPag.ToString())
                + T("mod", mod.ToString()) + T("serie", serie.ToString()) + T("nNF", nNF.ToString()) + T("dEmi", Data(dEmi))
                + (dSaiEnt == DateTime.MinValue ? "" : T("dSaiEnt", Data(dSaiEnt))) + T("tpNF", tpNF.ToString()) + T("cMunFG", Dig(cMunFG))
                + NFref + T("tpImp", tpImp.ToString()) + T("tpEmis", tpEmis.ToString()) + T("cDV", cDV.ToString()) + T("tpAmb", tpAmb.ToString())
                + T("finNFe", finNFe.ToString()) + T("procEmi", procEmi.ToString()) + T("verProc", verProc) + "</ide>";
        }

        /// <summary>&lt;NFref&gt;&lt;refNF&gt; (nota modelo 1/1A referenciada).</summary>
        public string NFRef(int cUF, string emissao, string CNPJ, int mod, int serie, int nNF)
        {
            string data = Data(emissao);
            string aamm = data.Length >= 7 ? data.Substring(2, 2) + data.Substring(5, 2) : Dig(emissao);
            return "<NFref><refNF>" + T("cUF", cUF.ToString("00")) + T("AAMM", aamm) + T("CNPJ", Dig(CNPJ)) + T("mod", mod.ToString("00"))
                + T("serie", serie.ToString()) + T("nNF", nNF.ToString()) + "</refNF></NFref>";
        }

        /// <summary>&lt;NFref&gt;&lt;refNFe&gt; (chave da NF-e referenciada).</summary>
        public string NFeRef(string chave) => "<NFref>" + T("refNFe", Dig(chave)) + "</NFref>";

        /// <summary>&lt;NFref&gt;&lt;refECF&gt; (cupom fiscal referenciado).</summary>
        public string ECFRef(string mod, int nECF, int nCOO) =>
            "<NFref><refECF>" + T("mod", mod) + T("nECF", nECF.ToString("000")) + T("nCOO", nCOO.ToString("000000")) + "</refECF></NFref>";
        #endregion

        #region emit, dest, entrega
        static string Documento(string CNPJ, string CPF)
        {
            string cnpj = Dig(CNPJ), cpf = Dig(CPF);
            if (cnpj.Length == 14) return T("CNPJ", cnpj);
            if (cpf.Length > 0) return T("CPF", cpf.PadLeft(11, '0'));
            return cnpj.Length > 0 ? T("CPF", cnpj.PadLeft(11, '0')) : "";
        }

        static string Endereco(string grupo, string xLgr, string nro, string xCpl, string xBairro, string cMun, string xMun, string UF,
            string CEP, string cPais, string xPais, string fone) =>
            "<" + grupo + ">" + T("xLgr", xLgr) + T("nro", string.IsNullOrWhiteSpace(nro) ? "S/N" : nro) + E("xCpl", xCpl) + T("xBairro", xBairro)
            + T("cMun", Dig(cMun)) + T("xMun", xMun) + T("UF", UF) + E("CEP", Dig(CEP)) + E("cPais", Dig(cPais)) + E("xPais", xPais)
            + E("fone", Dig(fone)) + "</" + grupo + ">";

        /// <summary>&lt;emit&gt; dos leiautes 2.00/3.10/4.00 (com CRT).</summary>
        public string emitente2G(string CNPJ, string CPF, string xNome, string xFant, string xLgr, string nro, string xCpl, string xBairro,
            string cMun, string xMun, string UF, string CEP, string cPais, string xPais, string fone, string IE, string IEST, string IM,
            string CNAE, string CRT)
        {
            return "<emit>" + Documento(CNPJ, CPF) + T("xNome", xNome) + E("xFant", xFant)
                + Endereco("enderEmit", xLgr, nro, xCpl, xBairro, cMun, xMun, UF, CEP, cPais, xPais, fone)
                + T("IE", IE == "ISENTO" ? IE : Dig(IE)) + E("IEST", Dig(IEST)) + (string.IsNullOrWhiteSpace(IM) ? "" : T("IM", IM) + E("CNAE", Dig(CNAE)))
                + T("CRT", string.IsNullOrWhiteSpace(CRT) ? "3" : CRT) + "</emit>";
        }

        /// <summary>&lt;emit&gt; do leiaute 1.10.</summary>
        public string emitente(string CNPJ, string CPF, string xNome, string xFant, string xLgr, string nro, string xCpl, string xBairro,
            string cMun, string xMun, string UF, string CEP, string cPais, string xPais, string fone, string IE, string IEST, string IM,
            string CNAE)
        {
            return "<emit>" + Documento(CNPJ, CPF) + T("xNome", xNome) + E("xFant", xFant)
                + Endereco("enderEmit", xLgr, nro, xCpl, xBairro, cMun, xMun, UF, CEP, cPais, xPais, fone)
                + T("IE", IE == "ISENTO" ? IE : Dig(IE)) + E("IEST", Dig(IEST)) + (string.IsNullOrWhiteSpace(IM) ? "" : T("IM", IM) + E("CNAE", Dig(CNAE)))
                + "</emit>";
        }

        /// <summary>&lt;dest&gt; dos leiautes 3.10/4.00 (indIEDest, idEstrangeiro; o 3º argumento, documento do cliente, serve de
        /// idEstrangeiro quando não há CNPJ/CPF).</summary>
        public string destinatario310(string CNPJ, string CPF, string documento, string xNome, string xLgr, string nro, string xCpl,
            string xBairro, string cMun, string xMun, string UF, string CEP, string cPais, string xPais, string fone, string indIEDest,
            string IE, string ISUF, string idEstrangeiro, string email)
        {
            string doc = Documento(CNPJ, CPF);
            if (doc.Length == 0) doc = "<idEstrangeiro>" + Esc(string.IsNullOrWhiteSpace(idEstrangeiro) ? documento : idEstrangeiro) + "</idEstrangeiro>";
            return "<dest>" + doc + T("xNome", xNome) + Endereco("enderDest", xLgr, nro, xCpl, xBairro, cMun, xMun, UF, CEP, cPais, xPais, fone)
                + T("indIEDest", string.IsNullOrWhiteSpace(indIEDest) ? "9" : indIEDest) + (indIEDest == "1" ? E("IE", Dig(IE)) : "")
                + E("ISUF", Dig(ISUF)) + E("email", email) + "</dest>";
        }

        /// <summary>&lt;dest&gt; do leiaute 2.00 (IE vazia = não contribuinte).</summary>
        public string destinatario2G(string CNPJ, string CPF, string xNome, string xLgr, string nro, string xCpl, string xBairro, string cMun,
            string xMun, string UF, string CEP, string cPais, string xPais, string fone, string IE, string ISUF, string email)
        {
            return "<dest>" + Documento(CNPJ, CPF) + T("xNome", xNome)
                + Endereco("enderDest", xLgr, nro, xCpl, xBairro, cMun, xMun, UF, CEP, cPais, xPais, fone)
                + T("IE", IE == "ISENTO" ? IE : Dig(IE)) + E("ISUF", Dig(ISUF)) + E("email", email) + "</dest>";
        }

        /// <summary>&lt;dest&gt; do leiaute 1.10.</summary>
        public string destinatario(string CNPJ, string CPF, string xNome, string xLgr, string nro, string xCpl, string xBairro, string cMun,
            string xMun, string UF, string CEP, string cPais, string xPais, string fone, string IE, string ISUF)
        {
            return "<dest>" + Documento(CNPJ, CPF) + T("xNome", xNome)
                + Endereco("enderDest", xLgr, nro, xCpl, xBairro, cMun, xMun, UF, CEP, cPais, xPais, fone)
                + T("IE", IE == "ISENTO" ? IE : Dig(IE)) + E("ISUF", Dig(ISUF)) + "</dest>";
        }

        static string Local(string doc, string xLgr, string nro, string xCpl, string xBairro, string cMun, string xMun, string UF) =>
            string.IsNullOrWhiteSpace(xLgr) ? "" :
            "<entrega>" + doc + T("xLgr", xLgr) + T("nro", string.IsNullOrWhiteSpace(nro) || nro == "0" ? "S/N" : nro) + E("xCpl", xCpl)
            + T("xBairro", xBairro) + T("cMun", Dig(cMun)) + T("xMun", xMun) + T("UF", UF) + "</entrega>";

        /// <summary>&lt;entrega&gt; (2.00/3.10/4.00); vazio quando não há endereço de entrega.</summary>
        public string localEntrega2G(string CNPJ, string CPF, string xLgr, string nro, string xCpl, string xBairro, string cMun, string xMun, string UF) =>
            Local(Documento(CNPJ, CPF), xLgr, nro, xCpl, xBairro, cMun, xMun, UF);

        /// <summary>&lt;entrega&gt; do leiaute 1.10.</summary>
        public string localEntrega(string CNPJ, string xLgr, string nro, string xCpl, string xBairro, string cMun, string xMun, string UF) =>
            Local(T("CNPJ", Dig(CNPJ)), xLgr, nro, xCpl, xBairro, cMun, xMun, UF);
        #endregion

        #region prod e detalhamentos específicos
        static string Quantidade(string nome, string v) => T(nome, Num(Valor(v), 4));
        static string Unitario(string nome, double v) => T(nome, NumV(v, 2, 10));
        static string Gtin(string v, bool semGtin) => string.IsNullOrWhiteSpace(Dig(v)) ? (semGtin ? "SEM GTIN" : "") : Dig(v);

        // Parte comum do <prod> de CFOP até indTot.
        static string Comercial(int CFOP, string uCom, string qCom, string vUnCom, double vProd, string cEANTrib, string uTrib, string qTrib,
            string vUnTrib, double vFrete, double vSeg, double vDesc, double vOutro, bool temOutro, int indTot, bool semGtin) =>
            T("CFOP", CFOP.ToString()) + T("uCom", uCom) + Quantidade("qCom", qCom) + Unitario("vUnCom", Valor(vUnCom)) + T("vProd", vProd, 2)
            + T("cEANTrib", Gtin(cEANTrib, semGtin)) + T("uTrib", uTrib) + Quantidade("qTrib", qTrib) + Unitario("vUnTrib", Valor(vUnTrib))
            + E("vFrete", vFrete, 2) + E("vSeg", vSeg, 2) + E("vDesc", vDesc, 2) + (temOutro ? E("vOutro", vOutro, 2) : "")
            + (indTot < 0 ? "" : T("indTot", indTot.ToString()));

        static string Pedido(string xPed, string nItemPed) =>
            E("xPed", xPed) + (string.IsNullOrWhiteSpace(xPed) || Valor(nItemPed) == 0 ? "" : T("nItemPed", ((long)Valor(nItemPed)).ToString()));

        /// <summary>&lt;prod&gt; do leiaute 4.00 (NT 2019.001: indEscala, CNPJFab, cBenef, gCred, rastro).</summary>
        public string produtoNT2019001(string cProd, string cEAN, string xProd, string NCM, string NVE, string CEST, string indEscala,
            string CNPJFab, string cBenef, string EXTIPI, int CFOP, string uCom, string qCom, string vUnCom, double vProd, string cEANTrib,
            string uTrib, string qTrib, string vUnTrib, double vFrete, double vSeg, double vDesc, double vOutro, int indTot, string DI,
            string detExport, string especifico, string xPed, string nItemPed, string nFCI, string rastro, string gCred)
        {
            return "<prod>" + T("cProd", cProd) + T("cEAN", Gtin(cEAN, true)) + T("xProd", xProd) + T("NCM", Dig(NCM)) + E("NVE", NVE)
                + E("CEST", Dig(CEST)) + (string.IsNullOrWhiteSpace(CEST) ? "" : E("indEscala", indEscala) + E("CNPJFab", Dig(CNPJFab)))
                + E("cBenef", cBenef) + gCred + E("EXTIPI", EXTIPI)
                + Comercial(CFOP, uCom, qCom, vUnCom, vProd, cEANTrib, uTrib, qTrib, vUnTrib, vFrete, vSeg, vDesc, vOutro, true, indTot, true)
                + DI + detExport + Pedido(xPed, nItemPed) + E("nFCI", nFCI) + rastro + especifico + "</prod>";
        }

        /// <summary>&lt;prod&gt; do leiaute 3.10 (NT 2015.003: NVE, CEST).</summary>
        public string produtoNT2015003(string cProd, string cEAN, string xProd, string NCM, string NVE, string CEST, string EXTIPI, int CFOP,
            string uCom, string qCom, string vUnCom, double vProd, string cEANTrib, string uTrib, string qTrib, string vUnTrib, double vFrete,
            double vSeg, double vDesc, double vOutro, int indTot, string DI, string detExport, string especifico, string xPed,
            string nItemPed, string nFCI)
        {
            return "<prod>" + T("cProd", cProd) + T("cEAN", Gtin(cEAN, false)) + T("xProd", xProd) + T("NCM", Dig(NCM)) + E("NVE", NVE)
                + E("CEST", Dig(CEST)) + E("EXTIPI", EXTIPI)
                + Comercial(CFOP, uCom, qCom, vUnCom, vProd, cEANTrib, uTrib, qTrib, vUnTrib, vFrete, vSeg, vDesc, vOutro, true, indTot, false)
                + DI + detExport + Pedido(xPed, nItemPed) + E("nFCI", nFCI) + especifico + "</prod>";
        }

        /// <summary>&lt;prod&gt; do leiaute 2.00.</summary>
        public string produto2G(string cProd, string cEAN, string xProd, string NCM, string EXTIPI, int CFOP, string uCom, string qCom,
            string vUnCom, double vProd, string cEANTrib, string uTrib, string qTrib, string vUnTrib, double vFrete, double vSeg,
            double vDesc, double vOutro, int indTot, string DI, string especifico, string xPed, short nItemPed)
        {
            return "<prod>" + T("cProd", cProd) + T("cEAN", Gtin(cEAN, false)) + T("xProd", xProd) + T("NCM", Dig(NCM)) + E("EXTIPI", EXTIPI)
                + Comercial(CFOP, uCom, qCom, vUnCom, vProd, cEANTrib, uTrib, qTrib, vUnTrib, vFrete, vSeg, vDesc, vOutro, true, indTot, false)
                + DI + Pedido(xPed, nItemPed.ToString()) + especifico + "</prod>";
        }

        /// <summary>&lt;prod&gt; do leiaute 1.10 (genero, sem indTot).</summary>
        public string produto(string cProd, string cEAN, string xProd, string NCM, string EXTIPI, int genero, int CFOP, string uCom,
            double qCom, double vUnCom, double vProd, string cEANTrib, string uTrib, double qTrib, double vUnTrib, double vFrete,
            double vSeg, double vDesc, string DI, string especifico)
        {
            return "<prod>" + T("cProd", cProd) + T("cEAN", Gtin(cEAN, false)) + T("xProd", xProd) + E("NCM", Dig(NCM)) + E("EXTIPI", EXTIPI)
                + (genero > 0 ? T("genero", genero.ToString("00")) : "")
                + Comercial(CFOP, uCom, Num(qCom, 4), Num(vUnCom, 4), vProd, cEANTrib, uTrib, Num(qTrib, 4), Num(vUnTrib, 4), vFrete, vSeg,
                    vDesc, 0, false, -1, false)
                + DI + especifico + "</prod>";
        }

        /// <summary>&lt;gCred&gt; (crédito presumido: código, percentual, valor).</summary>
        public string CredPresumido(string cCredPresumido, double pCredPresumido, double vCredPresumido) =>
            string.IsNullOrWhiteSpace(cCredPresumido) ? "" :
            "<gCred>" + T("cCredPresumido", cCredPresumido) + T("pCredPresumido", pCredPresumido, 4) + T("vCredPresumido", vCredPresumido, 2) + "</gCred>";

        /// <summary>&lt;DI&gt; dos leiautes 3.10/4.00 (via de transporte, AFRMM, intermediação).</summary>
        public string DI310(string nDI, string dDI, string xLocDesemb, string UFDesemb, string dDesemb, int tpViaTransp, double vAFRMM,
            int tpIntermedio, string CNPJ, string UFTerceiro, string cExportador, string adi)
        {
            return "<DI>" + T("nDI", nDI) + T("dDI", Data(dDI)) + T("xLocDesemb", xLocDesemb) + T("UFDesemb", UFDesemb) + T("dDesemb", Data(dDesemb))
                + T("tpViaTransp", (tpViaTransp == 0 ? 1 : tpViaTransp).ToString()) + E("vAFRMM", vAFRMM, 2)
                + T("tpIntermedio", (tpIntermedio == 0 ? 1 : tpIntermedio).ToString()) + E("CNPJ", Dig(CNPJ)) + E("UFTerceiro", UFTerceiro)
                + T("cExportador", cExportador) + adi + "</DI>";
        }

        /// <summary>&lt;DI&gt; dos leiautes 1.10/2.00.</summary>
        public string DI(string nDI, DateTime dDI, string xLocDesemb, string UFDesemb, DateTime dDesemb, string cExportador, string adi) =>
            "<DI>" + T("nDI", nDI) + T("dDI", Data(dDI)) + T("xLocDesemb", xLocDesemb) + T("UFDesemb", UFDesemb) + T("dDesemb", Data(dDesemb))
            + T("cExportador", cExportador) + adi + "</DI>";

        /// <summary>&lt;adi&gt; dos leiautes 3.10/4.00 (com nDraw).</summary>
        public string adi310(int nAdicao, int nSeqAdic, string cFabricante, double vDescDI, string nDraw) =>
            "<adi>" + T("nAdicao", nAdicao.ToString()) + T("nSeqAdic", nSeqAdic.ToString()) + T("cFabricante", cFabricante)
            + E("vDescDI", vDescDI, 2) + E("nDraw", Dig(nDraw)) + "</adi>";

        /// <summary>&lt;adi&gt; dos leiautes 1.10/2.00.</summary>
        public string adi(int nAdicao, int nSeqAdic, string cFabricante, double vDescDI) =>
            "<adi>" + T("nAdicao", nAdicao.ToString()) + T("nSeqAdic", nSeqAdic.ToString()) + T("cFabricante", cFabricante)
            + E("vDescDI", vDescDI, 2) + "</adi>";

        /// <summary>&lt;detExport&gt; (drawback e exportação indireta).</summary>
        public string detExport(string nDraw, string nRE, string chNFe, string qExport) =>
            G("detExport", E("nDraw", Dig(nDraw)),
                string.IsNullOrWhiteSpace(nRE) && string.IsNullOrWhiteSpace(chNFe) ? "" :
                "<exportInd>" + T("nRE", Dig(nRE)) + T("chNFe", Dig(chNFe)) + T("qExport", Num(Valor(qExport), 4)) + "</exportInd>");

        static string Cide(double qBCProd, double vAliqProd, double vCIDE) =>
            qBCProd == 0 && vCIDE == 0 ? "" : "<CIDE>" + T("qBCProd", qBCProd, 4) + T("vAliqProd", vAliqProd, 4) + T("vCIDE", vCIDE, 2) + "</CIDE>";

        /// <summary>&lt;comb&gt; do leiaute 4.00 (descANP, percentuais de GLP/GN, vPart).</summary>
        public string comb400(string cProdANP, string descANP, double pGLP, double pGNn, double pGNi, double vPart, string CODIF, double qTemp,
            string UFCons, double qBCProd, double vAliqProd, double vCIDE, string complemento)
        {
            return "<comb>" + T("cProdANP", cProdANP) + T("descANP", descANP) + E("pGLP", pGLP, 4) + E("pGNn", pGNn, 4) + E("pGNi", pGNi, 4)
                + E("vPart", vPart, 2) + E("CODIF", CODIF) + E("qTemp", qTemp, 4) + T("UFCons", UFCons) + Cide(qBCProd, vAliqProd, vCIDE)
                + (complemento ?? "") + "</comb>";
        }

        /// <summary>&lt;comb&gt; do leiaute 3.10 (pMixGN).</summary>
        public string comb310(string cProdANP, int pMixGN, string CODIF, double qTemp, string UFCons, double qBCProd, double vAliqProd, double vCIDE) =>
            "<comb>" + T("cProdANP", cProdANP) + (pMixGN > 0 ? T("pMixGN", pMixGN, 4) : "") + E("CODIF", CODIF) + E("qTemp", qTemp, 4)
            + T("UFCons", UFCons) + Cide(qBCProd, vAliqProd, vCIDE) + "</comb>";

        /// <summary>&lt;comb&gt; do leiaute 2.00.</summary>
        public string comb2G(string cProdANP, string CODIF, double qTemp, string UFCons, double qBCProd, double vAliqProd, double vCIDE) =>
            "<comb>" + T("cProdANP", cProdANP) + E("CODIF", CODIF) + E("qTemp", qTemp, 4) + T("UFCons", UFCons) + Cide(qBCProd, vAliqProd, vCIDE) + "</comb>";

        /// <summary>&lt;veicProd&gt; (veículo novo), campos na ordem do leiaute.</summary>
        public string veicProd2G(int tpOp, string chassi, string cCor, string xCor, string pot, string cilin, string pesoL, string pesoB,
            string nSerie, string tpComb, string nMotor, string CMT, string dist, string anoMod, string anoFab, string tpPint, string tpVeic,
            string espVeic, string VIN, string condVeic, string cMod, string cCorDENATRAN, string lota, string tpRest)
        {
            return "<veicProd>" + T("tpOp", tpOp.ToString()) + T("chassi", chassi) + T("cCor", cCor) + T("xCor", xCor) + T("pot", pot) + T("cilin", cilin)
                + T("pesoL", pesoL) + T("pesoB", pesoB) + T("nSerie", nSerie) + T("tpComb", tpComb) + T("nMotor", nMotor) + T("CMT", CMT)
                + T("dist", dist) + T("anoMod", anoMod) + T("anoFab", anoFab) + T("tpPint", tpPint) + T("tpVeic", tpVeic) + T("espVeic", espVeic)
                + T("VIN", VIN) + T("condVeic", condVeic) + T("cMod", cMod) + T("cCorDENATRAN", cCorDENATRAN) + T("lota", lota)
                + T("tpRest", tpRest) + "</veicProd>";
        }

        /// <summary>&lt;med&gt; do leiaute 3.10 (lote, fabricação, validade, preço máximo).</summary>
        public string med(string nLote, double qLote, DateTime dFab, DateTime dVal, double vPMC) =>
            "<med>" + T("nLote", nLote) + T("qLote", qLote, 3) + T("dFab", Data(dFab)) + T("dVal", Data(dVal)) + T("vPMC", vPMC, 2) + "</med>";

        /// <summary>&lt;rastro&gt; do leiaute 4.00.</summary>
        public string rastro(string nLote, double qLote, DateTime dFab, DateTime dVal, string cAgreg) =>
            "<rastro>" + T("nLote", nLote) + T("qLote", qLote, 3) + T("dFab", Data(dFab)) + T("dVal", Data(dVal)) + E("cAgreg", cAgreg) + "</rastro>";

        /// <summary>&lt;det nItem&gt; com prod, imposto e infAdProd.</summary>
        public string detalhe(int nItem, string prod, string imposto, string infAdProd) =>
            "<det nItem=\"" + nItem + "\">" + prod + imposto + infAdProd + "</det>";

        /// <summary>&lt;infAdProd&gt;; vazio sem texto.</summary>
        public string infAdProd(string texto) => E("infAdProd", texto);
        #endregion

        #region ICMS
        // Monta o grupo ICMSxx/ICMSSNxxx pelo CST/CSOSN. Campos de 3.10 (deson., diferimento) e 4.00 (FCP) só entram conforme o leiaute.
        string Icms(int leiaute, string orig, string CST, int modBC, double pRedBC, double vBC, double pICMS, double vICMS, int modBCST,
            double pMVAST, double pRedBCST, double vBCST, double pICMSST, double vICMSST, double vBCSTRet, double vICMSSTRet,
            double vBCSTDest, double vICMSSTDest, int motDesICMS, double pBCOp, string UFST, double pCredSN, double vCredICMSSN,
            double vICMSDeson, double vICMSOp, double pDif, double vICMSDif, double vBCFCP, double pFCP, double vFCP, double vBCFCPST,
            double pFCPST, double vFCPST, double vBCFCPSTRet, double pFCPSTRet, double vFCPSTRet, double pST)
        {
            string cst = Dig(CST);
            bool sn = cst.Length == 3 && cst != "000" && cst.TrimStart('0').Length == 3;
            if (!sn) cst = cst.Length == 0 ? "00" : cst.Substring(cst.Length - 2);
            bool l4 = leiaute >= 400, l3 = leiaute >= 310;
            string o = T("orig", string.IsNullOrWhiteSpace(orig) ? "0" : Dig(orig));
            string proprio = T("modBC", modBC.ToString()) + T("vBC", vBC, 2) + T("pICMS", pICMS, 4) + T("vICMS", vICMS, 2);
            string proprioRed = T("modBC", modBC.ToString()) + T("pRedBC", pRedBC, 4) + T("vBC", vBC, 2) + T("pICMS", pICMS, 4) + T("vICMS", vICMS, 2);
            string proprioOpc = vBC > 0 ? T("modBC", modBC.ToString()) + T("vBC", vBC, 2) + E("pRedBC", pRedBC, 4) + T("pICMS", pICMS, 4) + T("vICMS", vICMS, 2) : "";
            string fcp = l4 && vFCP > 0 ? (cst == "00" ? "" : T("vBCFCP", vBCFCP, 2)) + T("pFCP", pFCP, 4) + T("vFCP", vFCP, 2) : "";
            string st = T("modBCST", (modBCST == 0 ? 4 : modBCST).ToString()) + E("pMVAST", pMVAST, 4) + E("pRedBCST", pRedBCST, 4)
                + T("vBCST", vBCST, 2) + T("pICMSST", pICMSST, 4) + T("vICMSST", vICMSST, 2)
                + (l4 && vFCPST > 0 ? T("vBCFCPST", vBCFCPST, 2) + T("pFCPST", pFCPST, 4) + T("vFCPST", vFCPST, 2) : "");
            string deson = l3 && vICMSDeson > 0 ? T("vICMSDeson", vICMSDeson, 2) + T("motDesICMS", (motDesICMS == 0 ? 9 : motDesICMS).ToString()) : "";
            string ret = (vBCSTRet > 0 || vICMSSTRet > 0 ? T("vBCSTRet", vBCSTRet, 2) + (l4 ? E("pST", pST, 4) : "") + T("vICMSSTRet", vICMSSTRet, 2) : "")
                + (l4 && vFCPSTRet > 0 ? T("vBCFCPSTRet", vBCFCPSTRet, 2) + T("pFCPSTRet", pFCPSTRet, 4) + T("vFCPSTRet", vFCPSTRet, 2) : "");
            string credSN = T("pCredSN", pCredSN, 4) + T("vCredICMSSN", vCredICMSSN, 2);
            string grupo, corpo;
            if (sn)
            {
                string csosn = T("CSOSN", cst);
                switch (cst)
                {
                    case "101": grupo = "ICMSSN101"; corpo = csosn + credSN; break;
                    case "201": grupo = "ICMSSN201"; corpo = csosn + st + credSN; break;
                    case "202": case "203": grupo = "ICMSSN202"; corpo = csosn + st; break;
                    case "500": grupo = "ICMSSN500"; corpo = csosn + ret; break;
                    case "900":
                        grupo = "ICMSSN900";
                        corpo = csosn + proprioOpc + (vBCST > 0 ? st : "")
                            + (pCredSN > 0 ? credSN : "");
                        break;
                    default: grupo = "ICMSSN102"; corpo = csosn; break;
                }
            }
            else
            {
                string c = T("CST", cst);
                switch (cst)
                {
                    case "00": grupo = "ICMS00"; corpo = c + proprio + fcp; break;
                    case "10": grupo = "ICMS10"; corpo = c + proprio + fcp + st; break;
                    case "20": grupo = "ICMS20"; corpo = c + proprioRed + fcp + deson; break;
                    case "30": grupo = "ICMS30"; corpo = c + st + deson; break;
                    case "40": case "41": case "50": grupo = "ICMS40"; corpo = c + deson; break;
                    case "51":
                        grupo = "ICMS51";
                        corpo = c + (vBC > 0 ? T("modBC", modBC.ToString()) + E("pRedBC", pRedBC, 4) + T("vBC", vBC, 2) + T("pICMS", pICMS, 4)
                            + (l3 ? T("vICMSOp", vICMSOp, 2) + T("pDif", pDif, 4) + T("vICMSDif", vICMSDif, 2) : "") + T("vICMS", vICMS, 2) + fcp : "");
                        break;
                    case "60": grupo = "ICMS60"; corpo = c + ret; break;
                    case "70": grupo = "ICMS70"; corpo = c + proprioRed + fcp + st + deson; break;
                    default:
                        grupo = "ICMS90";
                        corpo = c + proprioOpc + (vBC > 0 ? fcp : "") + (vBCST > 0 ? st : "") + deson;
                        break;
                }
            }
            return "<ICMS>" + "<" + grupo + ">" + o + corpo + "</" + grupo + "></ICMS>";
        }

        /// <summary>&lt;ICMS&gt; do leiaute 4.00 (com FCP).</summary>
        public string icms400(string orig, string CST, int modBC, double pRedBC, double vBC, double pICMS, double vICMS, int modBCST,
            double pMVAST, double pRedBCST, double vBCST, double pICMSST, double vICMSST, double vBCSTRet, double vICMSSTRet,
            double vBCSTDest, double vICMSSTDest, int motDesICMS, double pBCOp, string UFST, double pCredSN, double vCredICMSSN,
            double vICMSDeson, double vICMSOp, double pDif, double vICMSDif, double vBCFCP, double pFCP, double vFCP, double vBCFCPST,
            double pFCPST, double vFCPST, double vBCFCPSTRet, double pFCPSTRet, double vFCPSTRet, double pST) =>
            Icms(400, orig, CST, modBC, pRedBC, vBC, pICMS, vICMS, modBCST, pMVAST, pRedBCST, vBCST, pICMSST, vICMSST, vBCSTRet, vICMSSTRet,
                vBCSTDest, vICMSSTDest, motDesICMS, pBCOp, UFST, pCredSN, vCredICMSSN, vICMSDeson, vICMSOp, pDif, vICMSDif, vBCFCP, pFCP, vFCP,
                vBCFCPST, pFCPST, vFCPST, vBCFCPSTRet, pFCPSTRet, vFCPSTRet, pST);

        /// <summary>&lt;ICMS&gt; do leiaute 3.10 (desoneração e diferimento).</summary>
        public string icms310(string orig, string CST, int modBC, double pRedBC, double vBC, double pICMS, double vICMS, int modBCST,
            double pMVAST, double pRedBCST, double vBCST, double pICMSST, double vICMSST, double vBCSTRet, double vICMSSTRet,
            double vBCSTDest, double vICMSSTDest, int motDesICMS, double pBCOp, string UFST, double pCredSN, double vCredICMSSN,
            double vICMSDeson, double vICMSOp, double pDif, double vICMSDif) =>
            Icms(310, orig, CST, modBC, pRedBC, vBC, pICMS, vICMS, modBCST, pMVAST, pRedBCST, vBCST, pICMSST, vICMSST, vBCSTRet, vICMSSTRet,
                vBCSTDest, vICMSSTDest, motDesICMS, pBCOp, UFST, pCredSN, vCredICMSSN, vICMSDeson, vICMSOp, pDif, vICMSDif, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0);

        /// <summary>&lt;ICMS&gt; do leiaute 2.00 (CST e CSOSN do Simples).</summary>
        public string icms2G(string orig, string CST, int modBC, double pRedBC, double vBC, double pICMS, double vICMS, int modBCST,
            double pMVAST, double pRedBCST, double vBCST, double pICMSST, double vICMSST, double vBCSTRet, double vICMSSTRet,
            double vBCSTDest, double vICMSSTDest, int motDesICMS, double pBCOp, string UFST, double pCredSN, double vCredICMSSN) =>
            Icms(200, orig, CST, modBC, pRedBC, vBC, pICMS, vICMS, modBCST, pMVAST, pRedBCST, vBCST, pICMSST, vICMSST, vBCSTRet, vICMSSTRet,
                vBCSTDest, vICMSSTDest, motDesICMS, pBCOp, UFST, pCredSN, vCredICMSSN, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0);

        /// <summary>&lt;ICMS&gt; do leiaute 1.10.</summary>
        public string icms(string orig, string CST, int modBC, double pRedBC, double vBC, double pICMS, double vICMS, int modBCST,
            double pMVAST, double pRedBCST, double vBCST, double pICMSST, double vICMSST) =>
            Icms(110, orig, CST, modBC, pRedBC, vBC, pICMS, vICMS, modBCST, pMVAST, pRedBCST, vBCST, pICMSST, vICMSST, 0, 0,
                0, 0, 0, 0, "", 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0);

        /// <summary>ICMS60 / ICMSSN500 com o ICMS efetivo (NT 2018.005): vBCSTRet, pST, vICMSSubstituto, vICMSSTRet,
        /// pRedBCEfet, pICMSEfet, e FCP retido (vBCFCPSTRet, pFCPSTRet, vFCPSTRet nas posições 9, 15 e 14).</summary>
        public string icmsEfetNT201805(string orig, string CST, double vBCSTRet, double pST, double vICMSSubstituto, double vICMSSTRet,
            double pRedBCEfet, double pICMSEfet, double vBCFCPSTRet, double pFCPSTRetOp, double vFCPOp, double vFCPDif, double vFCPEfet,
            double vFCPSTRet, double pFCPSTRet)
        {
            string cst = Dig(CST);
            bool sn = cst == "500";
            double vBCEfet = Math.Round(vBCSTRet * (100 - pRedBCEfet) / 100, 2);
            string corpo = T("vBCSTRet", vBCSTRet, 2) + T("pST", pST, 4) + T("vICMSSubstituto", vICMSSubstituto, 2) + T("vICMSSTRet", vICMSSTRet, 2)
                + (vFCPSTRet > 0 ? T("vBCFCPSTRet", vBCFCPSTRet > 0 ? vBCFCPSTRet : vBCSTRet, 2) + T("pFCPSTRet", pFCPSTRet, 4) + T("vFCPSTRet", vFCPSTRet, 2) : "")
                + (pICMSEfet > 0 ? T("pRedBCEfet", pRedBCEfet, 4) + T("vBCEfet", vBCEfet, 2) + T("pICMSEfet", pICMSEfet, 4)
                    + T("vICMSEfet", vBCEfet * pICMSEfet / 100, 2) : "");
            string grupo = sn ? "ICMSSN500" : "ICMS60";
            return "<ICMS><" + grupo + ">" + T("orig", string.IsNullOrWhiteSpace(orig) ? "0" : Dig(orig))
                + (sn ? T("CSOSN", "500") : T("CST", "60")) + corpo + "</" + grupo + "></ICMS>";
        }

        /// <summary>&lt;ICMSUFDest&gt; do leiaute 4.00 (com vBCFCPUFDest).</summary>
        public string ICMSUFDest400(double vBCUFDest, double vBCFCPUFDest, double pFCPUFDest, double pICMSUFDest, double pICMSInter,
            double pICMSInterPart, double vFCPUFDest, double vICMSUFDest, double vICMSUFRemet) =>
            "<ICMSUFDest>" + T("vBCUFDest", vBCUFDest, 2) + E("vBCFCPUFDest", vBCFCPUFDest, 2) + E("pFCPUFDest", pFCPUFDest, 4)
            + T("pICMSUFDest", pICMSUFDest, 4) + T("pICMSInter", pICMSInter, 2) + T("pICMSInterPart", pICMSInterPart == 0 ? 100 : pICMSInterPart, 4)
            + E("vFCPUFDest", vFCPUFDest, 2) + T("vICMSUFDest", vICMSUFDest, 2) + T("vICMSUFRemet", vICMSUFRemet, 2) + "</ICMSUFDest>";

        /// <summary>&lt;ICMSUFDest&gt; do leiaute 3.10 (NT 2015.003).</summary>
        public string ICMSUFDest(double vBCUFDest, double pFCPUFDest, double pICMSUFDest, double pICMSInter, double pICMSInterPart,
            double vFCPUFDest, double vICMSUFDest, double vICMSUFRemet) =>
            "<ICMSUFDest>" + T("vBCUFDest", vBCUFDest, 2) + T("pFCPUFDest", pFCPUFDest, 4) + T("pICMSUFDest", pICMSUFDest, 4)
            + T("pICMSInter", pICMSInter, 2) + T("pICMSInterPart", pICMSInterPart == 0 ? 100 : pICMSInterPart, 4) + T("vFCPUFDest", vFCPUFDest, 2)
            + T("vICMSUFDest", vICMSUFDest, 2) + T("vICMSUFRemet", vICMSUFRemet, 2) + "</ICMSUFDest>";
        #endregion

        #region PIS, COFINS, IPI, II, ISSQN, imposto
        // PIS e COFINS têm a mesma forma: Aliq (01,02), Qtde (03), NT (04..09), Outr (49..99).
        static string PisCofins(string tributo, string CST, double vBC, double p, double v, double qBCProd, double vAliqProd)
        {
            string cst = Dig(CST).PadLeft(2, '0');
            if (cst.Length > 2) cst = cst.Substring(cst.Length - 2);
            string c = T("CST", cst);
            string porQtde = T("qBCProd", qBCProd, 4) + T("vAliqProd", vAliqProd, 4);
            string porAliq = T("vBC", vBC, 2) + T("p" + tributo, p, 4);
            string corpo, grupo;
            switch (cst)
            {
                case "01": case "02": grupo = "Aliq"; corpo = c + porAliq + T("v" + tributo, v, 2); break;
                case "03": grupo = "Qtde"; corpo = c + porQtde + T("v" + tributo, v, 2); break;
                case "04": case "05": case "06": case "07": case "08": case "09": grupo = "NT"; corpo = c; break;
                default: grupo = "Outr"; corpo = c + (qBCProd > 0 ? porQtde : porAliq) + T("v" + tributo, v, 2); break;
            }
            return "<" + tributo + "><" + tributo + grupo + ">" + corpo + "</" + tributo + grupo + "></" + tributo + ">";
        }

        /// <summary>&lt;PIS&gt; pelo CST.</summary>
        public string PIS(string CST, double vBC, double pPIS, double vPIS, double qBCProd, double vAliqProd) =>
            PisCofins("PIS", CST, vBC, pPIS, vPIS, qBCProd, vAliqProd);

        /// <summary>&lt;COFINS&gt; pelo CST.</summary>
        public string COFINS(string CST, double vBC, double pCOFINS, double vCOFINS, double qBCProd, double vAliqProd) =>
            PisCofins("COFINS", CST, vBC, pCOFINS, vCOFINS, qBCProd, vAliqProd);

        /// <summary>&lt;COFINSST&gt;; vazio sem valor.</summary>
        public string COFINSST(double vBC, double pCOFINS, double vCOFINS, int qBCProd, double vAliqProd) =>
            vBC == 0 && vCOFINS == 0 && qBCProd == 0 ? "" :
            "<COFINSST>" + (qBCProd > 0 ? T("qBCProd", qBCProd, 4) + T("vAliqProd", vAliqProd, 4) : T("vBC", vBC, 2) + T("pCOFINS", pCOFINS, 4))
            + T("vCOFINS", vCOFINS, 2) + "</COFINSST>";

        static string Ipi(string clEnq, string CNPJProd, string cSelo, double qSelo, string cEnq, string CST, double vBC, double pIPI,
            double vIPI, double qUnid, double vUnid)
        {
            string cst = Dig(CST).PadLeft(2, '0');
            bool trib = cst == "00" || cst == "49" || cst == "50" || cst == "99";
            string corpo = trib
                ? "<IPITrib>" + T("CST", cst) + (qUnid > 0 ? T("qUnid", qUnid, 4) + T("vUnid", vUnid, 4) : T("vBC", vBC, 2) + T("pIPI", pIPI, 4))
                    + T("vIPI", vIPI, 2) + "</IPITrib>"
                : "<IPINT>" + T("CST", cst) + "</IPINT>";
            return "<IPI>" + (clEnq == null ? "" : E("clEnq", clEnq)) + E("CNPJProd", Dig(CNPJProd)) + E("cSelo", cSelo) + (qSelo > 0 ? T("qSelo", ((long)qSelo).ToString()) : "")
                + T("cEnq", string.IsNullOrWhiteSpace(cEnq) ? "999" : cEnq) + corpo + "</IPI>";
        }

        /// <summary>&lt;IPI&gt; do leiaute 4.00 (sem clEnq).</summary>
        public string IPI400(string CNPJProd, string cSelo, double qSelo, string cEnq, string CST, double vBC, double pIPI, double vIPI,
            double qUnid, double vUnid) => Ipi(null, CNPJProd, cSelo, qSelo, cEnq, CST, vBC, pIPI, vIPI, qUnid, vUnid);

        /// <summary>&lt;IPI&gt; dos leiautes anteriores (com clEnq).</summary>
        public string IPI(string clEnq, string CNPJProd, string cSelo, double qSelo, string cEnq, string CST, double vBC, double pIPI,
            double vIPI, double qUnid, double vUnid) => Ipi(clEnq, CNPJProd, cSelo, qSelo, cEnq, CST, vBC, pIPI, vIPI, qUnid, vUnid);

        /// <summary>&lt;II&gt; (imposto de importação).</summary>
        public string II(double vBC, double vDespAdu, double vII, double vIOF) =>
            "<II>" + T("vBC", vBC, 2) + T("vDespAdu", vDespAdu, 2) + T("vII", vII, 2) + T("vIOF", vIOF, 2) + "</II>";

        /// <summary>&lt;ISSQN&gt; dos leiautes 3.10/4.00: vBC, vAliq, vISSQN, cMunFG, cListServ (NN.NN), deduções e retenção,
        /// indISS, cServico, cMun, cPais, nProcesso, indIncentivo.</summary>
        public string ISSQN310(double vBC, double vAliq, double vISSQN, string cMunFG, string cListServ, double vDeducao, double vOutro,
            double vDescIncond, double vDescCond, double vISSRet, string indISS, string cServico, string cMun, string cPais, string nProcesso,
            string indIncentivo)
        {
            return "<ISSQN>" + T("vBC", vBC, 2) + T("vAliq", vAliq, 4) + T("vISSQN", vISSQN, 2) + T("cMunFG", Dig(cMunFG)) + T("cListServ", cListServ)
                + E("vDeducao", vDeducao, 2) + E("vOutro", vOutro, 2) + E("vDescIncond", vDescIncond, 2) + E("vDescCond", vDescCond, 2)
                + E("vISSRet", vISSRet, 2) + T("indISS", string.IsNullOrWhiteSpace(indISS) ? "1" : indISS) + E("cServico", cServico)
                + E("cMun", Dig(cMun)) + E("cPais", Dig(cPais)) + E("nProcesso", nProcesso)
                + T("indIncentivo", string.IsNullOrWhiteSpace(indIncentivo) ? "2" : indIncentivo) + "</ISSQN>";
        }

        /// <summary>&lt;ISSQN&gt; do leiaute 2.00 (cSitTrib).</summary>
        public string ISSQN2G(double vBC, double vAliq, double vISSQN, string cMunFG, int cListServ, string cSitTrib) =>
            "<ISSQN>" + T("vBC", vBC, 2) + T("vAliq", vAliq, 2) + T("vISSQN", vISSQN, 2) + T("cMunFG", Dig(cMunFG)) + T("cListServ", cListServ.ToString())
            + T("cSitTrib", cSitTrib) + "</ISSQN>";

        /// <summary>&lt;ISSQN&gt; do leiaute 1.10.</summary>
        public string ISSQN(double vBC, double vAliq, double vISSQN, string cMunFG, int cListServ) =>
            "<ISSQN>" + T("vBC", vBC, 2) + T("vAliq", vAliq, 2) + T("vISSQN", vISSQN, 2) + T("cMunFG", Dig(cMunFG)) + T("cListServ", cListServ.ToString())
            + "</ISSQN>";

        /// <summary>&lt;imposto&gt; (3.10/4.00): vTotTrib, ICMS, IPI, II, ISSQN, PIS, PISST, COFINS, COFINSST, ICMSUFDest.</summary>
        public string impostoNT2015003(double vTotTrib, string ICMS, string IPI, string II, string PIS, string PISST, string COFINS,
            string COFINSST, string ISSQN, string ICMSUFDest) =>
            "<imposto>" + E("vTotTrib", vTotTrib, 2) + ICMS + IPI + II + ISSQN + PIS + PISST + COFINS + COFINSST + ICMSUFDest + "</imposto>";

        /// <summary>&lt;imposto&gt; sem vTotTrib; o 1º argumento é o grupo ICMS ou ISSQN do item, o último o ICMSUFDest.</summary>
        public string imposto(string ICMSouISSQN, string IPI, string II, string PIS, string PISST, string COFINS, string COFINSST, string ICMSUFDest)
        {
            bool issqn = (ICMSouISSQN ?? "").StartsWith("<ISSQN");
            return "<imposto>" + (issqn ? "" : ICMSouISSQN) + IPI + II + (issqn ? ICMSouISSQN : "") + PIS + PISST + COFINS + COFINSST + ICMSUFDest + "</imposto>";
        }
        #endregion

        #region total
        /// <summary>&lt;ICMSTot&gt; do leiaute 4.00 (FCP, IPI devolvido).</summary>
        public string totalICMS400(double vBC, double vICMS, double vBCST, double vST, double vProd, double vFrete, double vSeg, double vDesc,
            double vII, double vIPI, double vPIS, double vCOFINS, double vOutro, double vNF, double vTotTrib, double vICMSDeson,
            double vICMSUFDest, double vICMSUFRemet, double vFCPUFDest, double vFCP, double vFCPST, double vFCPSTRet, double vIPIDevol)
        {
            return "<ICMSTot>" + T("vBC", vBC, 2) + T("vICMS", vICMS, 2) + T("vICMSDeson", vICMSDeson, 2) + E("vFCPUFDest", vFCPUFDest, 2)
                + E("vICMSUFDest", vICMSUFDest, 2) + E("vICMSUFRemet", vICMSUFRemet, 2) + T("vFCP", vFCP, 2) + T("vBCST", vBCST, 2) + T("vST", vST, 2)
                + T("vFCPST", vFCPST, 2) + T("vFCPSTRet", vFCPSTRet, 2) + T("vProd", vProd, 2) + T("vFrete", vFrete, 2) + T("vSeg", vSeg, 2)
                + T("vDesc", vDesc, 2) + T("vII", vII, 2) + T("vIPI", vIPI, 2) + T("vIPIDevol", vIPIDevol, 2) + T("vPIS", vPIS, 2)
                + T("vCOFINS", vCOFINS, 2) + T("vOutro", vOutro, 2) + T("vNF", vNF, 2) + E("vTotTrib", vTotTrib, 2) + "</ICMSTot>";
        }

        /// <summary>&lt;ICMSTot&gt; do leiaute 3.10 (NT 2015.003).</summary>
        public string totalICMSNT2015003(double vBC, double vICMS, double vBCST, double vST, double vProd, double vFrete, double vSeg,
            double vDesc, double vII, double vIPI, double vPIS, double vCOFINS, double vOutro, double vNF, double vTotTrib, double vICMSDeson,
            double vICMSUFDest, double vICMSUFRemet, double vFCPUFDest)
        {
            return "<ICMSTot>" + T("vBC", vBC, 2) + T("vICMS", vICMS, 2) + T("vICMSDeson", vICMSDeson, 2) + E("vFCPUFDest", vFCPUFDest, 2)
                + E("vICMSUFDest", vICMSUFDest, 2) + E("vICMSUFRemet", vICMSUFRemet, 2) + T("vBCST", vBCST, 2) + T("vST", vST, 2)
                + T("vProd", vProd, 2) + T("vFrete", vFrete, 2) + T("vSeg", vSeg, 2) + T("vDesc", vDesc, 2) + T("vII", vII, 2) + T("vIPI", vIPI, 2)
                + T("vPIS", vPIS, 2) + T("vCOFINS", vCOFINS, 2) + T("vOutro", vOutro, 2) + T("vNF", vNF, 2) + E("vTotTrib", vTotTrib, 2) + "</ICMSTot>";
        }

        /// <summary>&lt;ICMSTot&gt; dos leiautes 1.10/2.00.</summary>
        public string totalICMS(double vBC, double vICMS, double vBCST, double vST, double vProd, double vFrete, double vSeg, double vDesc,
            double vII, double vIPI, double vPIS, double vCOFINS, double vOutro, double vNF)
        {
            return "<ICMSTot>" + T("vBC", vBC, 2) + T("vICMS", vICMS, 2) + T("vBCST", vBCST, 2) + T("vST", vST, 2) + T("vProd", vProd, 2)
                + T("vFrete", vFrete, 2) + T("vSeg", vSeg, 2) + T("vDesc", vDesc, 2) + T("vII", vII, 2) + T("vIPI", vIPI, 2) + T("vPIS", vPIS, 2)
                + T("vCOFINS", vCOFINS, 2) + T("vOutro", vOutro, 2) + T("vNF", vNF, 2) + "</ICMSTot>";
        }

        /// <summary>&lt;ISSQNtot&gt; dos leiautes 3.10/4.00 (dCompet, deduções, cRegTrib).</summary>
        public string totalISS310(double vServ, double vBC, double vISS, double vPIS, double vCOFINS, string dCompet, int vDeducao, int vOutro,
            int vDescIncond, int vDescCond, int vISSRet, string cRegTrib)
        {
            return "<ISSQNtot>" + E("vServ", vServ, 2) + E("vBC", vBC, 2) + E("vISS", vISS, 2) + E("vPIS", vPIS, 2) + E("vCOFINS", vCOFINS, 2)
                + T("dCompet", Data(dCompet)) + E("vDeducao", vDeducao, 2) + E("vOutro", vOutro, 2) + E("vDescIncond", vDescIncond, 2)
                + E("vDescCond", vDescCond, 2) + E("vISSRet", vISSRet, 2) + E("cRegTrib", cRegTrib) + "</ISSQNtot>";
        }

        /// <summary>&lt;ISSQNtot&gt; dos leiautes 1.10/2.00.</summary>
        public string totalISS(double vServ, double vBC, double vISS, double vPIS, double vCOFINS) =>
            G("ISSQNtot", E("vServ", vServ, 2), E("vBC", vBC, 2), E("vISS", vISS, 2), E("vPIS", vPIS, 2), E("vCOFINS", vCOFINS, 2));

        /// <summary>&lt;total&gt; com ICMSTot, ISSQNtot e retTrib.</summary>
        public string total(string ICMSTot, string ISSQNtot, string retTrib) => "<total>" + ICMSTot + ISSQNtot + retTrib + "</total>";
        #endregion

        #region transp, cobr, pag
        /// <summary>&lt;transporta&gt;; vazio sem dados do transportador.</summary>
        public string transporta(string CNPJ, string CPF, string xNome, string IE, string xEnder, string xMun, string UF) =>
            G("transporta", Documento(CNPJ, CPF), E("xNome", xNome), E("IE", IE == "ISENTO" ? IE : Dig(IE)), E("xEnder", xEnder), E("xMun", xMun), E("UF", UF));

        /// <summary>&lt;veicTransp&gt; (placa, UF, RNTC).</summary>
        public string veicTransp(string placa, string UF, string RNTC) =>
            "<veicTransp>" + T("placa", new string((placa ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant()) + E("UF", UF)
            + E("RNTC", RNTC) + "</veicTransp>";

        /// <summary>&lt;vol&gt; (quantidade, espécie, marca, numeração, pesos, lacre).</summary>
        public string vol(double qVol, string esp, string marca, string nVol, double pesoL, double pesoB, string nLacre) =>
            G("vol", qVol > 0 ? T("qVol", ((long)Math.Round(qVol)).ToString()) : "", E("esp", esp), E("marca", marca), E("nVol", nVol),
                E("pesoL", pesoL, 3), E("pesoB", pesoB, 3), string.IsNullOrWhiteSpace(nLacre) ? "" : "<lacres>" + T("nLacre", nLacre) + "</lacres>");

        /// <summary>&lt;transp&gt; (2.00/4.00): modFrete, transporta, retTransp, veicTransp, reboque, vagao, balsa, vol.</summary>
        public string transportador2G(string modFrete, string transporta, string retTransp, string veicTransp, string reboque, string vagao,
            string balsa, string vol) =>
            "<transp>" + T("modFrete", string.IsNullOrWhiteSpace(modFrete) ? "9" : modFrete) + transporta + retTransp + veicTransp + reboque
            + E("vagao", vagao) + E("balsa", balsa) + vol + "</transp>";

        /// <summary>&lt;transp&gt; (1.10/3.10): modFrete, transporta, retTransp, veicTransp, reboque, vol.</summary>
        public string transportador(string modFrete, string transporta, string retTransp, string veicTransp, string reboque, string vol) =>
            "<transp>" + T("modFrete", string.IsNullOrWhiteSpace(modFrete) ? "9" : modFrete) + transporta + retTransp + veicTransp + reboque + vol + "</transp>";

        /// <summary>&lt;dup&gt; (número, vencimento, valor).</summary>
        public string dup(string nDup, DateTime dVenc, double vDup) => "<dup>" + T("nDup", nDup) + T("dVenc", Data(dVenc)) + T("vDup", vDup, 2) + "</dup>";

        /// <summary>&lt;cobr&gt; com &lt;fat&gt; e as duplicatas; vazio sem fatura.</summary>
        public string cobr(string nFat, double vOrig, double vDesc, double vLiq, string dups) =>
            vOrig == 0 && vLiq == 0 && string.IsNullOrEmpty(dups) ? "" :
            "<cobr><fat>" + E("nFat", nFat) + T("vOrig", vOrig, 2) + T("vDesc", vDesc, 2) + T("vLiq", vLiq, 2) + "</fat>" + dups + "</cobr>";

        static string Cartao(string tpIntegra, string CNPJ, string cAut, string tBand) =>
            string.IsNullOrWhiteSpace(CNPJ) && string.IsNullOrWhiteSpace(cAut) && string.IsNullOrWhiteSpace(tBand) ? "" :
            "<card>" + T("tpIntegra", string.IsNullOrWhiteSpace(tpIntegra) ? "2" : tpIntegra) + E("CNPJ", Dig(CNPJ)) + E("tBand", tBand) + E("cAut", cAut) + "</card>";

        /// <summary>&lt;detPag&gt;: indPag, tPag, vPag e cartão (tpIntegra, CNPJ, cAut, tBand).</summary>
        public string detPag(string indPag, string tPag, double vPag, string tpIntegra, string CNPJ, string cAut, string tBand) =>
            "<detPag>" + E("indPag", indPag) + T("tPag", (tPag ?? "").PadLeft(2, '0')) + T("vPag", vPag, 2) + Cartao(tpIntegra, CNPJ, cAut, tBand) + "</detPag>";

        /// <summary>&lt;detPag&gt; da NT 2020.006 (com xPag).</summary>
        public string detPag202006(string indPag, string tPag, string xPag, double vPag, string tpIntegra, string CNPJ, string cAut, string tBand) =>
            "<detPag>" + E("indPag", indPag) + T("tPag", (tPag ?? "").PadLeft(2, '0')) + E("xPag", xPag) + T("vPag", vPag, 2)
            + Cartao(tpIntegra, CNPJ, cAut, tBand) + "</detPag>";

        /// <summary>&lt;pag&gt; do leiaute 4.00 (detPag e vTroco).</summary>
        public string pagamento400(string detPag, double vTroco) => "<pag>" + detPag + E("vTroco", vTroco, 2) + "</pag>";
        #endregion

        #region infAdic, exporta, autXML, infRespTec
        /// <summary>&lt;obsCont xCampo&gt;; vazio sem texto.</summary>
        public string obsCont(string xCampo, string xTexto) =>
            string.IsNullOrWhiteSpace(xTexto) ? "" : "<obsCont xCampo=\"" + Esc(xCampo).Replace("\"", "&quot;") + "\">" + T("xTexto", Corta(xTexto, 60)) + "</obsCont>";

        /// <summary>&lt;obsFisco xCampo&gt;; vazio sem texto.</summary>
        public string obsFisco(string xCampo, string xTexto) =>
            string.IsNullOrWhiteSpace(xTexto) ? "" : "<obsFisco xCampo=\"" + Esc(string.IsNullOrWhiteSpace(xCampo) ? "1" : xCampo).Replace("\"", "&quot;") + "\">"
            + T("xTexto", Corta(xTexto, 60)) + "</obsFisco>";

        static string Corta(string v, int max) => v == null ? "" : (v.Trim().Length > max ? v.Trim().Substring(0, max) : v.Trim());

        /// <summary>&lt;infAdic&gt; (2.00/3.10/4.00): infAdFisco, infCpl, obsCont, obsFisco, procRef; vazio sem conteúdo.</summary>
        public string infAdic2G(string infAdFisco, string infCpl, string obsCont, string obsFisco, string procRef) =>
            G("infAdic", E("infAdFisco", Corta(infAdFisco, 2000)), E("infCpl", Corta(infCpl, 5000)), obsCont, obsFisco, procRef);

        /// <summary>&lt;infAdic&gt; do leiaute 1.10.</summary>
        public string infAdic(string infAdFisco, string infCpl, string obsCont, string obsFisco, string procRef) =>
            G("infAdic", E("infAdFisco", Corta(infAdFisco, 256)), E("infCpl", Corta(infCpl, 5000)), obsCont, obsFisco, procRef);

        /// <summary>&lt;exporta&gt; (UFSaidaPais, xLocExporta, xLocDespacho).</summary>
        public string exporta310(string UFSaidaPais, string xLocExporta, string xLocDespacho) =>
            "<exporta>" + T("UFSaidaPais", UFSaidaPais) + T("xLocExporta", xLocExporta) + E("xLocDespacho", xLocDespacho) + "</exporta>";

        /// <summary>&lt;autXML&gt; (CNPJ ou CPF autorizado a baixar o XML).</summary>
        public string autXML(string CNPJ, string CPF) => G("autXML", Documento(CNPJ, CPF));

        /// <summary>&lt;infRespTec&gt;: CNPJ, xContato, email, fone, idCSRT, CSRT, chave (hashCSRT = Base64(SHA1(CSRT+chave))).</summary>
        public string infRespTec(string CNPJ, string xContato, string email, string fone, string idCSRT, string CSRT, string chave)
        {
            string csrt = "";
            if (!string.IsNullOrWhiteSpace(idCSRT) && !string.IsNullOrWhiteSpace(CSRT) && !string.IsNullOrWhiteSpace(chave))
                using (var sha = System.Security.Cryptography.SHA1.Create())
                    csrt = T("idCSRT", idCSRT) + T("hashCSRT", Convert.ToBase64String(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(CSRT + Dig(chave)))));
            return "<infRespTec>" + T("CNPJ", Dig(CNPJ)) + T("xContato", xContato) + T("email", email) + T("fone", Dig(fone)) + csrt + "</infRespTec>";
        }
        #endregion

        #region NFe
        static string InfNFe(string versao, string chave, string conteudo)
        {
            string k = Dig(chave);
            return "<NFe xmlns=\"" + NsNFe + "\"><infNFe Id=\"NFe" + k + "\" versao=\"" + versao + "\">" + conteudo + "</infNFe></NFe>";
        }

        /// <summary>NF-e 4.00 sem assinatura: ide, emit, avulsa, dest, retirada, entrega, autXML, det, total, transp, cobr, pag,
        /// infAdic, exporta, compra, cana, infRespTec.</summary>
        public string NFe201805(string versao, string chave, string ide, string emit, string avulsa, string dest, string retirada,
            string entrega, string det, string total, string transp, string cobr, string pag, string infAdic, string exporta, string compra,
            string cana, string autXML, string infRespTec) =>
            InfNFe("4.00", chave, ide + emit + avulsa + dest + retirada + entrega + autXML + det + total + transp + cobr + pag + infAdic
                + exporta + compra + cana + infRespTec);

        /// <summary>NF-e 3.10 sem assinatura (pag sem detPag: cada forma é um &lt;pag&gt;).</summary>
        public string NFe310(string versao, string chave, string ide, string emit, string avulsa, string dest, string retirada,
            string entrega, string det, string total, string transp, string cobr, string pag, string infAdic, string exporta, string compra,
            string cana, string autXML)
        {
            if (!string.IsNullOrEmpty(pag) && pag.StartsWith("<detPag>"))
                pag = pag.Replace("<detPag>", "<pag>").Replace("</detPag>", "</pag>");
            return InfNFe("3.10", chave, ide + emit + avulsa + dest + retirada + entrega + autXML + det + total + transp + cobr + pag + infAdic
                + exporta + compra + cana);
        }

        /// <summary>NF-e 2.00 sem assinatura.</summary>
        public string NFe2G(string versao, string chave, string ide, string emit, string avulsa, string dest, string retirada,
            string entrega, string det, string total, string transp, string cobr, string infAdic, string exporta, string compra, string cana) =>
            InfNFe("2.00", chave, ide + emit + avulsa + dest + retirada + entrega + det + total + transp + cobr + infAdic + exporta + compra + cana);

        /// <summary>NF-e 1.10 sem assinatura.</summary>
        public string NFe(string versao, string chave, string ide, string emit, string avulsa, string dest, string retirada,
            string entrega, string det, string total, string transp, string cobr, string infAdic, string exporta, string compra) =>
            InfNFe("1.10", chave, ide + emit + avulsa + dest + retirada + entrega + det + total + transp + cobr + infAdic + exporta + compra);
        #endregion
    }
}

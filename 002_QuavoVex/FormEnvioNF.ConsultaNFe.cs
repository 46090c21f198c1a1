using System;
using System.Data;
using System.Data.OracleClient;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Windows.Forms;
using ClasseBelvebex;
using NFe_Util_2G;

namespace QuavoVex
{
    public partial class FormEnvioNF : Form
    {
        // Métodos
        private string buscaNFe(int pNF, string pSerie, out bool pNfeAutorizada)
        {
            string str = string.Empty;
            string pProtNFe = string.Empty;
            string str8 = string.Empty;
            pNfeAutorizada = true;
            this.Classe.Sessao = this._sessaoAmbiente;
            OracleConnection conn = this.Classe.ConexaoBanco();
            OracleCommand oCMD = this.Classe.ConexaoComando("pkgnfe.nfe_busca_lote");
            oCMD.Connection = conn;
            oCMD.CommandType = CommandType.StoredProcedure;
            oCMD.Parameters.Add("p_empresa", OracleType.Number, 3).Value = this._empresa;
            oCMD.Parameters.Add("p_filial", OracleType.Number, 3).Value = this._filial;
            oCMD.Parameters.Add("p_nota_fiscal", OracleType.Number, 8).Value = pNF;
            oCMD.Parameters.Add("p_serie", OracleType.VarChar, 2).Value = pSerie;
            oCMD.Parameters.Add("cur_nfe_notas_lote", OracleType.Cursor).Direction = ParameterDirection.Output;
            try
            {
                Cursor.Current = Cursors.WaitCursor;
                conn.Open();
                OracleDataReader reader = this.Classe.DBReader();
                reader = oCMD.ExecuteReader();
                reader.Read();
                string pRetornoMonitoramento = string.Empty;
                string pRetorno = string.Empty;
                string pXMLRetorno = string.Empty;
                string str13 = string.Empty;
                string str14 = string.Empty;
                string str15 = string.Empty;
                string str16 = string.Empty;
                string str18 = string.Empty;
                string str19 = string.Empty;
                int num4 = 0;
                int num5 = 1;
                try
                {
                    str18 = reader["xml_protocolo_nfe"].ToString();
                    str19 = reader["lote_recibo_id"].ToString();
                    str = reader["chave_nfe"].ToString();
                    num5 = 2;
                    this.util2G.BuscaNFe2G(this._siglaWS, this._tipoAmbiente, ref str18, str19, this._nomeCertificadoEmpresa, this.ide_verProc, ref pRetornoMonitoramento, ref pRetorno, ref num4, ref pXMLRetorno, ref str13, ref str14, ref str15, ref str16, this._proxy, this._usuario, this._senha, this._licenca_biblioteca);
                    num5 = 3;
                    if (num4 == 100)
                    {
                        num5 = 4;
                        DateTime time2 = Convert.ToDateTime(str14.Replace("T", " "));
                        pProtNFe = str13 + " " + time2.ToString();
                        str8 = this.ajustaXML(str18, pRetorno);
                    }
                    else if ((((num4 == 0xcd) || (num4 == 0x6e)) || (num4 == 0x12d)) || (num4 == 0x12e))
                    {
                        int num6 = 0;
                        int num7 = 0;
                        int num8 = 0;
                        int num9 = 0;
                        DateTime time = DateTime.Now;
                        num5 = 5;
                        try
                        {
                            num6 = pRetorno.IndexOf("<nProt>", 1) + 7;
                            num5 = 0x33;
                            num7 = pRetorno.IndexOf("</nProt>", 1);
                            num5 = 0x34;
                            num8 = pRetorno.IndexOf("<dhRecbto>", 1) + 10;
                            num5 = 0x35;
                            num9 = pRetorno.IndexOf("</dhRecbto>", 1);
                            num5 = 0x36;
                            time = Convert.ToDateTime(pRetorno.Substring(num8, num9 - num8));
                        }
                        catch
                        {
                        }
                        try
                        {
                            num5 = 0x37;
                            pProtNFe = pRetorno.Substring(num6, num7 - num6) + "  " + time.ToString();
                        }
                        catch
                        {
                        }
                        num5 = 6;
                        try
                        {
                            num5 = 7;
                            OracleConnection connection2 = this.Classe.ConexaoBanco();
                            if (pProtNFe.Length == 0)
                            {
                                pProtNFe = ".";
                            }
                            string pSql = ("UPDATE coml_nota  SET protocolo_nfe = :prot,  nfe_autorizada = 'N',  nfe_denegada = 'S'  WHERE empresa = " + this._empresa.ToString() + " AND filial =  " + this._filial.ToString() + " AND nota_fiscal = " + pNF.ToString() + " And serie = :serie");
                            if (!this.executaDMLParametros(connection2, pSql, new OracleParameter("prot", OracleType.VarChar) { Value = pProtNFe }, new OracleParameter("serie", OracleType.VarChar, 2) { Value = (object)pSerie ?? DBNull.Value }))
                            {
                                throw new Exception("Não foi possível realizar a gravação do Protocolo da NFe: " + pSql);
                            }
                            this._formErroNF.dadosGradeResumo(pNF, pSerie, " Consultando NFe: Falha ao buscar NFe.Nota fiscal Denegada.", "Deve ser cancelada.", string.Empty);
                            pNfeAutorizada = false;
                            return "";
                        }
                        catch (Exception exception4)
                        {
                            this._formErroNF.dadosGradeResumo(pNF, pSerie, " Buscando NFe: Não foi possiver Atualizar nota.", exception4.Message, string.Empty);
                            pNfeAutorizada = false;
                            return "";
                        }
                    }
                    else if ((num4 >= 0xd6) && (num4 <= 0x3e7))
                    {
                        string pNomeArquivo = string.Empty;
                        pNomeArquivo = this.criaArquivo(pNF.ToString() + " - " + pSerie, str18);
                        this._formErroNF.dadosGradeResumo(pNF, pSerie, " Consultando NFe: Falha na Busca:" + pRetorno, pXMLRetorno, pNomeArquivo);
                        pNfeAutorizada = false;
                    }
                    else if ((num4 == 0x192c) || (num4 == 0xcc))
                    {
                        num5 = 8;
                        try
                        {
                            int pSucesso = 0;
                            string str25 = string.Empty;
                            string str26 = string.Empty;
                            string str27 = string.Empty;
                            num5 = 9;
                            if (this.ide_verProc == "4.00")
                            {
                                pSucesso = this.util2G.ConsultaNF2G(this._siglaWS, this._tipoAmbiente, this._nomeCertificadoEmpresa, "4.00", ref str25, ref str26, ref str27, str, this._proxy, this._usuario, this._senha);
                            }
                            else
                            {
                                pSucesso = this.util2G.ConsultaNF2G(this._siglaWS, this._tipoAmbiente, this._nomeCertificadoEmpresa, "3.10", ref str25, ref str26, ref str27, str, this._proxy, this._usuario, this._senha);
                            }
                            num5 = 10;
                            if (pSucesso == 100)
                            {
                                num5 = 11;
                                int num11 = str26.IndexOf("<nProt>", 1) + 7;
                                int index = str26.IndexOf("</nProt>", 1);
                                int num13 = str26.IndexOf("<dhRecbto>", 1) + 10;
                                int num14 = str26.IndexOf("</dhRecbto>", 1);
                                DateTime time3 = Convert.ToDateTime(str26.Substring(num13, num14 - num13));
                                pProtNFe = str26.Substring(num11, index - num11) + "  " + time3.ToString();
                                string pConsulta = " select xml_protocolo_nfe " +
                                                   "   from coml_nota" +
                                                   "   where empresa = " + this._empresa.ToString() +
                                                   "    and filial = " + this._filial.ToString() +
                                                   "    and nota_fiscal = " + pNF.ToString() +
                                                   "    and serie = :serie";

                                string xmlNotaoRetornada = this.retornaValorParametros(pConsulta, new OracleParameter("serie", OracleType.VarChar, 2) { Value = (object)pSerie ?? DBNull.Value });
                                str8 = this.ajustaXMLRetorno(xmlNotaoRetornada, str26, str);
                            }
                            else if (((((pSucesso == 210) || (pSucesso == 110)) || (pSucesso == 0xcd)) || (pSucesso == 0x12d)) || (pSucesso == 0x12e))
                            {
                                num5 = 12;
                                int num15 = str26.IndexOf("<nProt>", 1) + 7;
                                int num16 = str26.IndexOf("</nProt>", 1);
                                int num17 = str26.IndexOf("<dhRecbto>", 1) + 10;
                                int num18 = str26.IndexOf("</dhRecbto>", 1);
                                DateTime time4 = Convert.ToDateTime(str26.Substring(num17, num18 - num17));
                                pProtNFe = str26.Substring(num15, num16 - num15) + "  " + time4.ToString();
                                OracleConnection connection3 = this.Classe.ConexaoBanco();
                                string pSql = ("UPDATE coml_nota  SET protocolo_nfe = :prot,  nfe_autorizada = 'N',  nfe_denegada = 'S'  WHERE empresa = " + this._empresa.ToString() + " AND filial =  " + this._filial.ToString() + " AND nota_fiscal = " + pNF.ToString() + " And serie = :serie");
                                if (!this.executaDMLParametros(connection3, pSql, new OracleParameter("prot", OracleType.VarChar) { Value = pProtNFe }, new OracleParameter("serie", OracleType.VarChar, 2) { Value = (object)pSerie ?? DBNull.Value }))
                                {
                                    throw new Exception("Não foi possível realizar a gravação do Protocolo da NFe: " + pSql);
                                }
                                this._formErroNF.dadosGradeResumo(pNF, pSerie, " Consultando NFe: Falha ao Consulta NFe.", "Nota fiscal Denegada", string.Empty);
                                pNfeAutorizada = false;
                                return "";
                            }
                            else
                            {
                                num5 = 13;
                                string pNomeArquivo = string.Empty;
                                pNomeArquivo = this.criaArquivo(pNF.ToString() + " - " + pSerie, str18);
                                this._formErroNF.dadosGradeResumo(pNF, pSerie, " Consultando NFe: Falha na Na Consulta:" + str26, str27, pNomeArquivo);
                                pNfeAutorizada = false;
                            }
                        }
                        catch (Exception exception6)
                        {
                            oCMD.Dispose();
                            conn.Close();
                            conn.Dispose();
                            this._formErroNF.dadosGradeResumo(pNF, pSerie, " Consultando NFe: Falha ao busca NFe.", exception6.Message, string.Empty);
                            pNfeAutorizada = false;
                        }
                    }
                    else
                    {
                        string pNomeArquivo = string.Empty;
                        pNomeArquivo = this.criaArquivo(pNF.ToString() + " - " + pSerie, str18);
                        this._formErroNF.dadosGradeResumo(pNF, pSerie, " Consultando NFe: Falha na Busca:" + pXMLRetorno, pRetorno, pNomeArquivo);
                        pNfeAutorizada = false;
                    }
                }
                catch (Exception exception9)
                {
                    oCMD.Dispose();
                    conn.Close();
                    conn.Dispose();
                    this._formErroNF.dadosGradeResumo(pNF, pSerie, " Buscando NFe: Falha buscando Nota. Erro:" + num5.ToString() + " Status " + num4.ToString(), exception9.Message, string.Empty);
                    pNfeAutorizada = false;
                }
                if (!pNfeAutorizada)
                {
                    try
                    {
                        OracleConnection connection = this.Classe.ConexaoBanco();
                        string pSql = ("UPDATE coml_nota  SET protocolo_nfe =  null,  nfe_autorizada = 'N',  LOTE_NUMERO = null WHERE empresa = " + this._empresa.ToString() +
                                      " AND filial =  " + this._filial.ToString() +
                                      " AND nota_fiscal = " + pNF.ToString() +
                                      " And serie = :serie");
                        this.executaDMLParametros(connection, pSql, new OracleParameter("serie", OracleType.VarChar, 2) { Value = (object)pSerie ?? DBNull.Value });
                        pNfeAutorizada = false;
                        return "";
                    }
                    catch (Exception exception10)
                    {
                        this._formErroNF.dadosGradeResumo(pNF, pSerie, " Buscando NFe: Não foi possiver Atualizar nota.", exception10.Message, string.Empty);
                        pNfeAutorizada = false;
                        return "";
                    }
                }
                try
                {
                    this.Classe.Sessao = this._sessaoAmbiente;
                    OracleConnection connection4 = this.Classe.ConexaoBanco();
                    OracleCommand command = new OracleCommand();
                    OracleTransaction transaction = null;
                    OracleLob rLob = null;
                    try
                    {
                        connection4.Open();
                        command = connection4.CreateCommand();
                        transaction = connection4.BeginTransaction();
                        command.Transaction = transaction;
                        command.CommandText = "declare xx clob; yy blob; begin dbms_lob.createtemporary(xx, false, 0); :tempclob := xx;  dbms_lob.createtemporary(yy, false, 0); :tempblob := yy; end;";
                        command.Parameters.Add(new OracleParameter("tempclob", OracleType.Clob)).Direction = ParameterDirection.Output;
                        command.Parameters.Add(new OracleParameter("tempblob", OracleType.Blob)).Direction = ParameterDirection.Output;
                        command.ExecuteNonQuery();
                        byte[] bytes = Encoding.Unicode.GetBytes(str8);
                        rLob = (OracleLob)command.Parameters[0].Value;
                        rLob.BeginBatch(OracleLobOpenMode.ReadWrite);
                        rLob.Write(bytes, 0, bytes.Length);
                        rLob.EndBatch();
                    }
                    catch (OracleException exception13)
                    {
                        connection4.Close();
                        this._formErroNF.dadosGradeResumo(pNF, pSerie, " Gerando xml ", exception13.Message, string.Empty);
                        pNfeAutorizada = false;
                        return "";
                    }
                    OracleLob bLob = null;
                    try
                    {
                        MemoryStream stream = new MemoryStream();
                        this.codBarraLote.Text = str;
                        this.ImgBarra.Image = this.codBarraLote.GetImage(ImageFormat.Jpeg);
                        this.ImgBarra.Image.Save(stream, ImageFormat.Jpeg);
                        byte[] buffer2 = stream.ToArray();
                        bLob = (OracleLob)command.Parameters[1].Value;
                        bLob.BeginBatch(OracleLobOpenMode.ReadWrite);
                        bLob.Write(buffer2, 0, buffer2.Length);
                        bLob.EndBatch();
                    }
                    catch (OracleException exception15)
                    {
                        connection4.Close();
                        this._formErroNF.dadosGradeResumo(pNF, pSerie, " Gerando xml ", exception15.Message, string.Empty);
                        pNfeAutorizada = false;
                        return "";
                    }
                    command.Parameters.Clear();
                    command.CommandType = CommandType.Text;
                    OracleCommand command4 = command;
                    command4.CommandText = ("UPDATE coml_nota set codigo_barras_nfe= :blb ,protocolo_nfe = :prot,  xml_nfe = :clb,  nfe_autorizada = 'S'  WHERE empresa = " + this._empresa.ToString() + " AND filial =  " + this._filial.ToString() + " AND nota_fiscal = " + pNF.ToString() + " And serie = :serie");
                    command.Parameters.Add(new OracleParameter("clb", OracleType.Clob)).Value = rLob;
                    command.Parameters.Add(new OracleParameter("blb", OracleType.Blob)).Value = bLob;
                    command.Parameters.Add(new OracleParameter("prot", OracleType.VarChar)).Value = pProtNFe;
                    command.Parameters.Add(new OracleParameter("serie", OracleType.VarChar, 2)).Value = (object)pSerie ?? DBNull.Value;
                    try
                    {
                        command.ExecuteNonQuery();
                        transaction.Commit();
                    }
                    catch (OracleException exception17)
                    {
                        throw new Exception("Erro na atualização do xml na nota ", exception17);
                    }
                    finally
                    {
                        command.Dispose();
                        transaction.Dispose();
                        connection4.Close();
                    }
                    return "Nota Fiscal Autorizada com sucesso.";
                }
                catch (Exception exception19)
                {
                    this._formErroNF.dadosGradeResumo(pNF, pSerie, " Buscando NFe: Não foi possível Gravar dados da NFe.", exception19.Message, string.Empty);
                    pNfeAutorizada = false;
                    return "";
                }
            }
            catch (Exception exception21)
            {
                oCMD.Dispose();
                conn.Close();
                conn.Dispose();
                this._formErroNF.dadosGradeResumo(pNF, pSerie, " Buscando NFe: Não foi possível buscar Lote de Notas Fiscais para realizar a validação.", exception21.Message, string.Empty);
                pNfeAutorizada = false;
            }
            finally
            {
                oCMD.Dispose();
                conn.Close();
                conn.Dispose();
            }
            return "";
        }

        private string consultaNFE(int pNotaFiscal, string pSerie, string pNF_chaveNFE, out int pErro)
        {
            string str = string.Empty;
            string str2 = string.Empty;
            string str3 = string.Empty;
            string str4 = string.Empty;
            int num = 0;
            if (this.ide_verProc == "4.00")
            {
                num = this.util2G.ConsultaNF2G(this._siglaWS, this._tipoAmbiente, this._nomeCertificadoEmpresa, "4.00", ref str, ref str2, ref str3, pNF_chaveNFE, this._proxy, this._usuario, this._senha);
            }
            else
            {
                num = this.util2G.ConsultaNF2G(this._siglaWS, this._tipoAmbiente, this._nomeCertificadoEmpresa, "3.10", ref str, ref str2, ref str3, pNF_chaveNFE, this._proxy, this._usuario, this._senha);
            }
            if (num == 100)
            {
                int index = str2.IndexOf("<nProt>", 1) + 7;
                int num3 = str2.IndexOf("</nProt>", 1);
                int num4 = str2.IndexOf("<dhRecbto>", 1) + 10;
                int num5 = str2.IndexOf("</dhRecbto>", 1);
                DateTime time = Convert.ToDateTime(str2.Substring(num4, num5 - num4));
                str4 = str2.Substring(index, num3 - index) + "  " + time.ToString();
                OracleConnection connection = this.Classe.ConexaoBanco();
                string pSql = ("UPDATE coml_nota  SET protocolo_nfe = :prot,  nfe_autorizada = 'S',  xml_nfe = XML_PROTOCOLO_NFE WHERE empresa = " + this._empresa.ToString() + " AND filial =  " + this._filial.ToString() + " AND nota_fiscal = " + pNotaFiscal.ToString() + " And serie = :serie");
                if (!this.executaDMLParametros(connection, pSql, new OracleParameter("prot", OracleType.VarChar) { Value = str4 }, new OracleParameter("serie", OracleType.VarChar, 2) { Value = (object)pSerie ?? DBNull.Value }))
                {
                    pErro = -1;
                    return ("Não foi possível realizar a gravação do Protocolo da NFe: " + pSql);
                }
                pErro = num;
                return str3;
            }
            OracleConnection connection2 = this.Classe.ConexaoBanco();
            string pSqlLimpeza = ("UPDATE coml_nota  SET protocolo_nfe =  null,  nfe_autorizada = 'N',  LOTE_NUMERO = null WHERE empresa = " + this._empresa.ToString() + " AND filial =  " + this._filial.ToString() + " AND nota_fiscal = " + pNotaFiscal.ToString() + " And serie = :serie");
            if (!this.executaDMLParametros(connection2, pSqlLimpeza, new OracleParameter("serie", OracleType.VarChar, 2) { Value = (object)pSerie ?? DBNull.Value }))
            {
                pErro = num;
                return ("Não foi possível realizar a gravação do Protocolo da NFe: " + pSqlLimpeza);
            }
            pErro = num;
            return str3;
        }

        private string ajustaXML(string xmlNota, string xmlResposta)
        {
            string str = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><nfeProc xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"" + this.ide_verProc + "\">";
            int index = xmlResposta.IndexOf("<protNFe versao", 1);
            int num2 = xmlResposta.IndexOf("</protNFe>", index) + 10;
            string str2 = xmlResposta.Substring(index, num2 - index);
            str = str + xmlNota.Replace("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", "") + str2;
            return (str + "</nfeProc>");
        }

        private string ajustaXMLRetorno(string xmlNota, string xmlResposta, string pChaveNFE)
        {
            int num = xmlResposta.IndexOf("<nProt>", 1) + 7;
            int num2 = xmlResposta.IndexOf("</nProt>", num);
            string str = xmlResposta.Substring(num, num2 - num);
            num = xmlResposta.IndexOf("<verAplic>", 1) + 10;
            num2 = xmlResposta.IndexOf("</verAplic>", num);
            string str2 = xmlResposta.Substring(num, num2 - num);
            num = xmlResposta.IndexOf("<digVal>", 1) + 8;
            num2 = xmlResposta.IndexOf("</digVal>", num);
            string str3 = xmlResposta.Substring(num, num2 - num);
            num = xmlResposta.IndexOf("<dhRecbto>", 1) + 10;
            num2 = xmlResposta.IndexOf("</dhRecbto>", num);
            string str4 = xmlResposta.Substring(num, num2 - num);
            string str5 = string.Concat(new object[] { "<protNFe versao=\"", this.ide_verProc, "\"><infProt Id=\"ID", str, "\"><tpAmb>", this._tipoAmbiente, "</tpAmb><verAplic>", str2, "</verAplic><chNFe>", pChaveNFE, "</chNFe><dhRecbto>", str4, "</dhRecbto><nProt>", str, "</nProt><digVal>", str3, "</digVal><cStat>100</cStat><xMotivo>Autorizado o uso da NF-e</xMotivo></infProt></protNFe>" });
            string str6 = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><nfeProc xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"" + this.ide_verProc + "\">";
            str6 = str6 + xmlNota.Replace("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", "") + str5;
            return (str6 + "</nfeProc>");
        }

        private void btteste_Click(object sender, EventArgs e)
        {
            this.Classe.Sessao = this._sessaoAmbiente;
            OracleConnection conn = this.Classe.ConexaoBanco();
            conn.Open();
            OracleCommand command = new OracleCommand();
            command = conn.CreateCommand();
            OracleTransaction transaction = conn.BeginTransaction();
            command.Transaction = transaction;
            command.CommandText = "declare xx clob; yy blob; begin dbms_lob.createtemporary(xx, false, 0); :tempclob := xx;  dbms_lob.createtemporary(yy, false, 0); :tempblob := yy; end;";
            command.Parameters.Add(new OracleParameter("tempclob", OracleType.Clob)).Direction = ParameterDirection.Output;
            command.Parameters.Add(new OracleParameter("tempblob", OracleType.Blob)).Direction = ParameterDirection.Output;
            command.ExecuteNonQuery();
            MemoryStream stream = new MemoryStream();
            this.codBarraLote.Text = "42100911111111000111550040000000341233689484";
            this.ImgBarra.Image = this.codBarraLote.GetImage(ImageFormat.Jpeg);
            this.ImgBarra.Image.Save(stream, ImageFormat.Jpeg);
            byte[] buffer = stream.ToArray();
            OracleLob lob = null;
            lob = (OracleLob)command.Parameters[1].Value;
            lob.BeginBatch(OracleLobOpenMode.ReadWrite);
            lob.Write(buffer, 0, buffer.Length);
            lob.EndBatch();
            command.Parameters.Clear();
            command.CommandType = CommandType.Text;
            command.CommandText = "UPDATE coml_nota set codigo_barras_nfe= :blb  where empresa = 999 and filial = 0 and nota_fiscal = 34 and serie = '4'";
            command.Parameters.Add(new OracleParameter("blb", OracleType.Blob)).Value = lob;
            try
            {
                command.ExecuteNonQuery();
                transaction.Commit();
            }
            catch (OracleException exception2)
            {
                throw new Exception("Erro na atualização do xml na nota ", exception2);
            }
            finally
            {
                command.Dispose();
                transaction.Dispose();
                conn.Close();
            }
        }

        private bool geraXml(string pNotaFiscal, string pSerie, string pCaminho)
        {
            string str = this.retornaValorParametros("select XML_NFE from coml_nota" + "  where empresa = " + this._empresa.ToString() + " and filial = " + this._filial.ToString() + " and nota_fiscal = :nota" + " and nfe_autorizada = 'S'" + " and serie = :serie", new OracleParameter("nota", OracleType.VarChar) { Value = (object)pNotaFiscal ?? DBNull.Value }, new OracleParameter("serie", OracleType.VarChar, 2) { Value = (object)pSerie ?? DBNull.Value });
            if (str.Length < 1)
            {
                pCaminho = "";
                return false;
            }
            pCaminho = this._pastaNFE + pNotaFiscal + "_" + pSerie + ".xml";
            FileStream output = new FileStream(pCaminho, FileMode.Create);
            StreamWriter writer = new StreamWriter(output, Encoding.UTF8);
            writer.Write(str);
            writer.Flush();
            writer.Close();
            output.Close();
            return true;
        }

        private bool executaDMLParametros(OracleConnection pConexao, string pSql, params OracleParameter[] pParametros)
        {
            using (OracleCommand command = new OracleCommand(pSql, pConexao))
            {
                command.Parameters.AddRange(pParametros);
                try
                {
                    if (pConexao.State != ConnectionState.Open)
                    {
                        pConexao.Open();
                    }
                    command.ExecuteNonQuery();
                    return true;
                }
                catch (OracleException)
                {
                    return false;
                }
                finally
                {
                    pConexao.Close();
                }
            }
        }

        private string retornaValorParametros(string pSql, params OracleParameter[] pParametros)
        {
            OracleConnection conexao = this.Classe.ConexaoBanco();
            using (OracleCommand command = new OracleCommand(pSql, conexao))
            {
                command.Parameters.AddRange(pParametros);
                try
                {
                    if (conexao.State != ConnectionState.Open)
                    {
                        conexao.Open();
                    }
                    object valor = command.ExecuteScalar();
                    return ((valor == null) || (valor == DBNull.Value)) ? string.Empty : valor.ToString();
                }
                finally
                {
                    conexao.Close();
                }
            }
        }

        private void btGerarLoteBackup_Click(object sender, EventArgs e)
        {
            string str = this.txtNotaInicial.Text;
            string str2 = this.txtNotaFinal.Text;
            string pPostagemRemessa = "SELECT xml_nfe FROM coml_nota WHERE empresa = :p_empresa  AND filial = :p_filial  AND serie = :p_serie  AND NF_INUTILIZADA_DATA is null  and DATA_RETORNO_CANCTO_NFE is null and nfe_autorizada = 'S'";
            DataSet set = new DataSet();
            OracleDataAdapter adapter = new OracleDataAdapter();
            string str4 = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><enviNFe xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"" + this.ide_verProc + "\">";
            OracleConnection connection = this.Classe.ConexaoBanco();
            try
            {
                if (str.Length == 0)
                {
                    adapter.SelectCommand = new OracleCommand(pPostagemRemessa, connection);
                    adapter.SelectCommand.Parameters.Add(":p_empresa", OracleType.Number, 3).Value = this._empresa;
                    adapter.SelectCommand.Parameters.Add(":p_filial", OracleType.Number, 3).Value = this._filial;
                    adapter.SelectCommand.Parameters.Add(":p_serie", OracleType.VarChar, 2).Value = this._numeroSerie;
                }
                else
                {
                    if (str2 == "")
                    {
                        MessageBox.Show("Informe a Nota final para o intevalo", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                        return;
                    }
                    pPostagemRemessa = pPostagemRemessa + "AND nota_fiscal between :p_nota_ini and :p_nota_fim";
                    adapter.SelectCommand = new OracleCommand(pPostagemRemessa, connection);
                    adapter.SelectCommand.Parameters.Add(":p_empresa", OracleType.Number, 3).Value = this._empresa;
                    adapter.SelectCommand.Parameters.Add(":p_filial", OracleType.Number, 3).Value = this._filial;
                    adapter.SelectCommand.Parameters.Add(":p_serie", OracleType.VarChar, 2).Value = this._numeroSerie;
                    adapter.SelectCommand.Parameters.Add(":p_nota_ini", OracleType.Number, 8).Value = Convert.ToInt32(str);
                    adapter.SelectCommand.Parameters.Add(":p_nota_fim", OracleType.Number, 8).Value = Convert.ToInt32(str2);
                }
                set.Tables.Clear();
                adapter.Fill(set, "dados");
                int count = set.Tables["dados"].Rows.Count;
                if (count == 0)
                {
                    MessageBox.Show("Nenhuma Nota Fiscal Encontrada.", "Relatório NFe", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    return;
                }
                int num3 = count;
                for (int j = 1; j <= num3; j++)
                {
                    string str5 = set.Tables["dados"].Rows[j - 1]["xml_nfe"].ToString();
                    if (str5.Length > 0)
                    {
                        str5 = str5.Replace("<?xml version=\"1.0\" encoding=\"ISO-8859-1\"?>", "");
                        str4 = str4 + "\n";
                        str4 = str4 + str5.Replace("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", "");
                    }
                }
            }
            catch (Exception exception)
            {
                MessageBox.Show("Não foi possível buscar a Nota Fiscal.\n\n" + exception.Message.Trim(), "Geração de XML", MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
                return;
            }
            finally
            {
                adapter.Dispose();
                set.Dispose();
                connection.Dispose();
            }
            str4 = str4 + "</enviNFe>";
            this.DialogoBox.FileName = "*.xml";
            this.DialogoBox.Filter = "Arquivos XML |*.xml";
            this.DialogoBox.InitialDirectory = this._pastaNFE;
            if ((this.DialogoBox.ShowDialog() == DialogResult.OK) && (this.DialogoBox.FileName.Length > 0))
            {
                FileStream output = new FileStream(this.DialogoBox.FileName, FileMode.Create);
                StreamWriter writer = new StreamWriter(output, Encoding.UTF8);
                writer.Write(str4);
                writer.Flush();
                writer.Close();
                output.Close();
                MessageBox.Show("Arquivo XML da NFe gerado com sucesso na pasta " + this._pastaNFE);
            }
        }
    }
}

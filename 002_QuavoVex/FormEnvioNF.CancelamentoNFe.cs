/*
 * Cancels or voids (inutilização) a single NF-e chosen in a dialog, and fills the summary grid
 * with notes for a range of numbers. The cancel handler reads the note's data from the stored
 * procedure pkgnfe.nfe_cancto. If the note is authorised or denied, it cancels it through util2G,
 * writes the return into coml_nota and queries the service again to store the final reply.
 * Otherwise it checks the series against two system parameters and voids the number range instead.
 * The two search methods run the same pkgnfe.nfe_consulta_impresao query into _gridResumo, one
 * with values from a dialog and one with values from its arguments.
 */
#region Using

using System;
using System.Data;
using System.Data.OracleClient;
using System.Windows.Forms;
using C1.Win.C1FlexGrid;

#endregion

namespace QuavoVex
{
	public partial class FormEnvioNF: Form
	{
		#region Manipuladores de eventos

		/// <summary>
		/// Entry point for cancel/void. Every path that passes the dialog reports its problems
		/// through the shared _formErroNF, and shows message boxes for the user.
		/// </summary>
		private void btCancelarNFe_Click(object sender, EventArgs e)
		{
			var formularioCancelNF = new FormCancelarNF(this);

			formularioCancelNF.ShowDialog();

			// A false flag means the dialog ended without confirmation, so nothing is loaded and
			// the form is only disposed.
			if (!formularioCancelNF.flagRetornoCanc)
			{
				formularioCancelNF.Dispose();
				return;
			}

			// The error form is created and its summary grid built before any step can fail, so
			// every later branch can add a row to it and show it.
			_formErroNF = new FormErroNF(this);

			_formErroNF.paramentros(_empresa, _filial, Convert.ToInt32(_usuarioAmbiente), _sessaoAmbiente);
			_formErroNF.montaGradeResumo();

			//Inicializando variaveis para consulta cancelamento
			// variaveis da consulta
			string retornoWSXML = "";
			// These locals are passed by ref to the util2G calls and are filled or overwritten by
			// each call in turn.
			string xMotivo = "";
			int cStat = 0;
			string mensagemResultado = string.Empty;
			string protocoloRetorno = string.Empty;
			string dataHoraRetorno = string.Empty;
			string sProtocoloNFe = string.Empty;

			//Declarando variaveis para realizar cancelamento.
			string chNFe = string.Empty;
			string nProt = string.Empty;

			string retornoCanc;

			string nota_fiscal = string.Empty;
			// Serie, notaFiscal and notaFiscalfinal are copied here because the dialog is disposed
			// a few lines below.
			string serie = formularioCancelNF.Serie;
			string cod_ibge = string.Empty;
			string nAno = string.Empty;
			string cnpj = string.Empty;
			string modelo = string.Empty;
			int nota_fiscal_i = formularioCancelNF.notaFiscal;
			int nota_fiscal_f = formularioCancelNF.notaFiscalfinal;
			string destNF = string.Empty;
			string versao = string.Empty;
			// The event time is five minutes behind the local clock. For example, 10:30:00 becomes
			// "yyyy/MM/dd 10:25:00".
			string dataEvento = DateTime.Now.AddMinutes(-5).ToString("yyyy/MM/dd HH:mm:ss");

			// This version is used as it stands only by the void branch. The cancel branch sets
			// its own value below.
			if (ide_verProc == "4.00")
				versao = "4.00";
			else
				versao = "3.10";

			//fechando formularioCancelamento de NF
			formularioCancelNF.Dispose();

			// Sessao is assigned before ConexaoBanco is called. Both search methods below follow
			// the same order.
			Classe.Sessao = _sessaoAmbiente;

			OracleConnection Conn = Classe.ConexaoBanco();

			OracleCommand Comm = Classe.ConexaoComando("pkgnfe.nfe_cancto");

			Comm.Connection = Conn;
			Comm.CommandType = CommandType.StoredProcedure;
			Comm.Parameters.Add("p_empresa", OracleType.Number, 3).Value = _empresa;
			Comm.Parameters.Add("p_filial", OracleType.Number, 3).Value = _filial;
			Comm.Parameters.Add("p_nota_fiscal", OracleType.Number, 8).Value = nota_fiscal_i;
			Comm.Parameters.Add("p_serie", OracleType.VarChar, 2).Value = serie;
			// The procedure returns its row through this output ref cursor, which ExecuteReader
			// exposes as the reader.
			Comm.Parameters.Add("cur_nfe_cancto", OracleType.Cursor).Direction = ParameterDirection.Output;

			try
			{
				Cursor.Current = Cursors.WaitCursor;

				Conn.Open();

				#region Confirmando consulta no banco e verificando se a mesma realmente existe.

				// The reader from DBReader is replaced at once by the one from ExecuteReader.
				OracleDataReader lerResultado = Classe.DBReader();
				lerResultado = Comm.ExecuteReader();

				// The result of Read is not tested. If the cursor has no row, the column reads
				// below throw and the catch reports that the data could not be read.
				lerResultado.Read();

				chNFe = lerResultado["chave_nfe"].ToString();
				nProt = lerResultado["protocolo"].ToString();
				sProtocoloNFe = lerResultado["nfe_autorizada"].ToString();
				// A value that does not convert to an integer also ends in the catch.
				int situacao = Convert.ToInt32(lerResultado["situacao"].ToString());
				_motivoCancelamento = lerResultado["MOTIVO_CANC"].ToString();
				cod_ibge = lerResultado["CODIGO_IBGE"].ToString();
				nAno = lerResultado["ano_canc"].ToString();
				cnpj = lerResultado["CNPJ"].ToString();
				modelo = lerResultado["MODELO_NFE"].ToString();
				nota_fiscal = lerResultado["NOTA_FISCAL"].ToString();
				destNF = lerResultado["nfe_denegada"].ToString();

				// A situacao of 0 stops the whole operation. The return still runs the finally
				// block, so the connection is closed.
				if (situacao == 0) {
					MessageBox.Show("Esta nota não está com situação normal e não pode ser cancelada.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Error);
					return;
				}

				// verifica se o motivo está no tamanho correto.
				if (_motivoCancelamento.Length < 15)
				{
					// For example, a reason of 14 characters stops here, and a reason of 15 is
					// accepted.
					MessageBox.Show("O motivo de cancelamento deve ter quinze ou mais caracteres.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Error);
					return;
				}

				#endregion
			}
			catch (Exception ex)
			{
				//Finalizando as oconexões.
				Comm.Dispose();
				Conn.Close();
				Conn.Dispose();

				// The error row uses the note number from the dialog, because the database values
				// may not have been read yet.
				MessageBox.Show("Não foi possível Recuperar os dados da nota para efetuar o cancelamento. ", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Error);
				_formErroNF.dadosGradeResumo(
					nota_fiscal_i, serie, "Cancelando/Inutilizando: Não foi possivel Fazer a leitura da informações de cancelamento.", ex.Message, string.Empty);
				_formErroNF.ShowDialog();
				return;
			}
			finally
			{
				Comm.Dispose();
				Conn.Close();
				Conn.Dispose();
				Cursor.Current = Cursors.Default;
			}

			// nomeCertificado is given the current certificate name and the CNPJ read from the
			// note. An empty result means no certificate was found, and nothing is sent.
			_nomeCertificadoEmpresa = nomeCertificado(_nomeCertificadoEmpresa, cnpj);

			if (_nomeCertificadoEmpresa == string.Empty)
			{
				MessageBox.Show("Não foi possível realizar o envio do Lote por falta de um Certificado válido!", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Information);
				return;
			}

			//Chama metodo Cancelamento
			if (sProtocoloNFe == "S" || destNF == "S")
			{
				// This branch is taken when nfe_autorizada or nfe_denegada is "S"; any other note
				// is voided instead. Version "1.00" is kept only for the older CancelaNF2G call,
				// and "4.00" selects the event-based cancellation that also sends dataEvento.
				versao = "1.00";
				if (ide_verProc == "4.00")
				{
					versao = "4.00";
					util2G.CancelaNFEvento(_siglaWS, _tipoAmbiente, _nomeCertificadoEmpresa, versao, ref retornoWSXML, ref xMotivo, ref cStat, ref mensagemResultado,
										   chNFe, nProt, _motivoCancelamento, dataEvento, ref protocoloRetorno, ref dataHoraRetorno, _proxy, _usuario,
										   _senha, _licenca_biblioteca);
				}
				else
				{
					// The older call takes no event time. Both calls fill cStat, xMotivo, the
					// return XML, the protocol and the return date.
					util2G.CancelaNF2G(_siglaWS, _tipoAmbiente, _nomeCertificadoEmpresa, versao, ref retornoWSXML, ref xMotivo, ref cStat, ref mensagemResultado, chNFe,
									   nProt, _motivoCancelamento, ref protocoloRetorno, ref dataHoraRetorno, _proxy, _usuario, _senha, _licenca_biblioteca);
				}

				//Grava o cancelamento no Banco
				if (cStat == 101 || cStat == 151 || cStat == 135 || cStat == 155)
				{
					// Only these four cStat values lead to the database update. Any other value
					// goes to the failure branch, which saves the returned XML.
					OracleConnection Conn1 = Classe.ConexaoBanco();
					Conn1.Open();
					OracleCommand sql = Conn1.CreateCommand();
					DateTime dataRetorno;

					// The service's date-time uses a 'T' between the date and the time. It is
					// turned into a space before Convert.ToDateTime, and a text that still fails
					// to parse throws here, outside the try.
					dataRetorno = Convert.ToDateTime(dataHoraRetorno.Replace("T", " "));

					try
					{
						// Stores the raw return XML, the new protocol and the return date. Empresa
						// and filial are built into the text, while the other values are bound.
						sql.CommandText = "UPDATE coml_nota " +
										  "   SET xml_cancelamento = :p_cancelamento, " +
										  "       protocolo_nfe = :p_protocolo, " +
										  "       data_retorno_cancto_nfe = :p_data_canc " +
										  " WHERE empresa = " + _empresa +
										  "   AND filial =  " + _filial +
										  "   AND nota_fiscal = :p_nota_fiscal " +
										  "   And serie = :p_serie";

						sql.Parameters.Add(":p_cancelamento", OracleType.VarChar).Value = retornoWSXML;
						sql.Parameters.Add(":p_protocolo", OracleType.VarChar).Value = protocoloRetorno;
						sql.Parameters.Add(":p_data_canc", OracleType.DateTime).Value = dataRetorno;
						sql.Parameters.Add(":p_nota_fiscal", OracleType.VarChar).Value = nota_fiscal_i;
						sql.Parameters.Add(":p_serie", OracleType.VarChar).Value = serie;

						sql.ExecuteNonQuery();
						// Clearing the parameters frees the command for reuse. The command is
						// disposed in finally anyway.
						sql.Parameters.Clear();
					}
					catch (Exception ex)
					{
						// A failed update is reported, but the flow goes on to the status query
						// below.
						MessageBox.Show(ex.Message + "Não foi possível efetuar a atualização da nota fiscal na base de dados.", "NFe Belvebex", MessageBoxButtons.OK,
										MessageBoxIcon.Information);
						_formErroNF.dadosGradeResumo(
							nota_fiscal_i, serie, "Cancelando NFe: Não foi possível efetuar a atualização da nota fiscal na base de dados.", ex.Message, string.Empty);
						_formErroNF.ShowDialog();
					}
					finally
					{
						sql.Dispose();
						Conn1.Close();
						Conn1.Dispose();
					}

					//Chama metodo consulta apos cancelamento
					// Confirma o Cancelameto atraves da Consulta gera o XML da NFe Cancelada           
					if (ide_verProc == "4.00")
					{
						// The query reuses retornoWSXML, xMotivo and mensagemResultado, so their
						// values from the cancel call are lost. cStat now holds the query's
						// status.
						cStat = util2G.ConsultaNF2G(_siglaWS, _tipoAmbiente, _nomeCertificadoEmpresa, "4.00", ref retornoWSXML, ref xMotivo, ref mensagemResultado, chNFe,
													_proxy, _usuario, _senha);
					}
					else
					{
						cStat = util2G.ConsultaNF2G(_siglaWS, _tipoAmbiente, _nomeCertificadoEmpresa, "3.10", ref retornoWSXML, ref xMotivo, ref mensagemResultado, chNFe,
													_proxy, _usuario, _senha);
					}

					//Gravar arquivo NFe cancelada no banco
					if (cStat == 101)
					{
						// Only a query status of 101 reaches this save. It writes xMotivo into
						// xml_cancelamento, replacing the XML stored by the first update.
						OracleConnection Conn2 = Classe.ConexaoBanco();
						Conn2.Open();
						OracleCommand sql2 = Conn2.CreateCommand();
						// dataRetorno is parsed again from the same text as before; the value is
						// not used in this update.
						dataRetorno = Convert.ToDateTime(dataHoraRetorno.Replace("T", " "));

						try
						{
							sql2.CommandText = "UPDATE coml_nota " +
											   "   SET xml_cancelamento = :p_cancelamento " +
											   " WHERE empresa = " + _empresa +
											   "   AND filial =  " + _filial +
											   "   AND nota_fiscal = :p_nota_fiscal " +
											   "   And serie = :p_serie";

							sql2.Parameters.Add(":p_cancelamento", OracleType.VarChar).Value = xMotivo;
							sql2.Parameters.Add(":p_nota_fiscal", OracleType.VarChar).Value = nota_fiscal_i;
							sql2.Parameters.Add(":p_serie", OracleType.VarChar).Value = serie;

							sql2.ExecuteNonQuery();
							sql2.Parameters.Clear();

							// The success message appears only after the second update runs
							// without an exception.
							MessageBox.Show("NFe cancelada com sucesso!", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Information);
						}
						catch (Exception ex)
						{
							MessageBox.Show(ex.Message + "Não foi possível efetuar a atualização da nota fiscal na base de dados.", "NFe Belvebex", MessageBoxButtons.OK,
											MessageBoxIcon.Information);
							_formErroNF.dadosGradeResumo(
								nota_fiscal_i, serie, "Cancelando NFe: Não foi possível efetuar a atualização da nota fiscal na base de dados.", ex.Message, string.Empty);
							_formErroNF.ShowDialog();
						}
						finally
						{
							sql2.Dispose();
							Conn2.Close();
							Conn2.Dispose();
						}
					}
					else
					{
						// Any other query status is reported with the fixed detail "Erro" and no
						// file.
						MessageBox.Show("Não foi possível consultar o cancelamento da nota fiscal, tente novamente.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Information);
						_formErroNF.dadosGradeResumo(
							nota_fiscal_i, serie, "Cancelando NFe: Não foi possível efetuar a consulta do cancelamento da nota fiscal.", "Erro", string.Empty);
						_formErroNF.ShowDialog();

					}
				}
				else
				{
					// On rejection, the return XML is saved by criaArquivo under a name like
					// "1234-1" (number-series). The key it returns is shown in the error grid
					// together with xMotivo and mensagemResultado.
					MessageBox.Show("Não foi possível efetuar o cancelamento.\nVerifique as inconsistencias listadas.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Information);

					string criaArquivo_chave = string.Empty;
					criaArquivo_chave = criaArquivo(nota_fiscal_i + "-" + serie, retornoWSXML);
					_formErroNF.dadosGradeResumo(
						nota_fiscal_i, serie, "Cancelando NFe: Não foi possível efetuar o cancelamento " + xMotivo, mensagemResultado, criaArquivo_chave);
					_formErroNF.ShowDialog();
				}
			}
			else
			{
				// System parameters 160 and 955 are read for this company and branch, with '-1' as
				// the default. Both are compared as text with the series.
				string strSQL1 = "select to_char(f_sist_valor_parametrodef(" + _empresa + "," + _filial + ", 160, '-1')) from dual";

				string series_inutilizar = Classe.DBRetornaValor(strSQL1);

				string strSQL2 = "select to_char(f_sist_valor_parametrodef(" + _empresa + "," + _filial + ", 955, '-1')) from dual";

				string serie_inutilizar2 = Classe.DBRetornaValor(strSQL2);

				// The series is rejected only when it matches neither parameter. For example, with
				// 160="1" and 955="2", series "2" passes and series "3" stops here.
				if (serie_inutilizar2 != serie)
				{
					if (series_inutilizar != serie)
					{
						MessageBox.Show("Não foi possível efetuar a inutilização.\nSérie inválida.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Information);
						return;
					}
				}

				// The range starts at the number read from the database. If the dialog gave a
				// final number greater than zero, that number ends the range; otherwise the range
				// is that single number.
				string nota_final = nota_fiscal;
				if (nota_fiscal_f > 0)
					nota_final = nota_fiscal_f.ToString();
				// The returned string, not retornoWSXML, is what gets stored in xml_cancelamento
				// on success.
				retornoCanc = util2G.InutilizaNroNF2G(_siglaWS, _tipoAmbiente, _nomeCertificadoEmpresa, versao, ref retornoWSXML, ref xMotivo, ref cStat,
													  ref mensagemResultado, cod_ibge, nAno, cnpj, modelo, serie, nota_fiscal, nota_final, _motivoCancelamento, ref protocoloRetorno,
													  ref dataHoraRetorno, _proxy, _usuario, _senha, _licenca_biblioteca);

				// Only status 102 is treated as a successful void. Any other value goes to the
				// failure branch.
				if (cStat == 102)
				{

					OracleConnection Conn1 = Classe.ConexaoBanco();
					Conn1.Open();
					OracleCommand sql = Conn1.CreateCommand();
					DateTime dataRetorno;
					dataRetorno = Convert.ToDateTime(dataHoraRetorno.Replace("T", " "));

					try
					{
						// Besides the XML and protocol, this update marks the note with
						// nf_inutilizada = 'S' and the return date. Only the first note,
						// nota_fiscal_i, is updated, even when a range was sent.
						sql.CommandText = "UPDATE coml_nota " +
										  "   SET xml_cancelamento = :p_cancelamento, " +
										  "       protocolo_nfe = :p_protocolo, " +
										  "       nf_inutilizada_data = :p_data_canc, " +
										  "       nf_inutilizada = 'S' " +
										  " WHERE empresa = " + _empresa +
										  "   AND filial =  " + _filial +
										  "   AND nota_fiscal = :p_nota_fiscal " +
										  "   And serie = :p_serie";

						sql.Parameters.Add(":p_cancelamento", OracleType.VarChar).Value = retornoCanc;
						sql.Parameters.Add(":p_protocolo", OracleType.VarChar).Value = protocoloRetorno;
						sql.Parameters.Add(":p_data_canc", OracleType.DateTime).Value = dataRetorno;
						sql.Parameters.Add(":p_nota_fiscal", OracleType.VarChar).Value = nota_fiscal_i;
						sql.Parameters.Add(":p_serie", OracleType.VarChar).Value = serie;

						sql.ExecuteNonQuery();
						sql.Parameters.Clear();
						MessageBox.Show("NFe cancelada com sucesso!", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Information);
					}
					catch (Exception ex)
					{
						MessageBox.Show(ex.Message + "Não foi possível efetuar a atualização da nota fiscal na base de dados.", "NFe Belvebex", MessageBoxButtons.OK,
										MessageBoxIcon.Information);
						_formErroNF.dadosGradeResumo(
							nota_fiscal_i, serie, "Inutilizando NFe: Não foi possível efetuar a atualização da nota fiscal na base de dados.", ex.Message, string.Empty);
						_formErroNF.ShowDialog();
					}
					finally
					{
						sql.Dispose();
						Conn1.Close();
						Conn1.Dispose();
					}
				}
				else
				{

					// criaArquivo is first called with an empty name and xMotivo, and its result
					// is ignored. It is called again below with the note key and the XML.
					criaArquivo(string.Empty, xMotivo);

					MessageBox.Show("Não foi possível efetuar o Inutilização.\nVerifique as inconsistencias listadas.", "NFe Belvebex", MessageBoxButtons.OK,
									MessageBoxIcon.Information);

					string criaArquivo_chave = string.Empty;
					criaArquivo_chave = criaArquivo(nota_fiscal_i + "-" + serie, retornoWSXML);
					_formErroNF.dadosGradeResumo(
						nota_fiscal_i, serie, "Inutilizando NFe: Não foi possível efetuar a inutilização da NFe, " + xMotivo, mensagemResultado, criaArquivo_chave);
					_formErroNF.ShowDialog();
				}
			}
		}

		/// <summary>
		/// Lets the user pick a number range and a lot in a dialog, then lists the matching notes
		/// in the summary grid.
		/// </summary>
		private void btBuscarNFautorizadas_Click(object sender, EventArgs e)
		{
			var formularioConsulta = new FormConsultaNFautorizada(this);

			formularioConsulta.ShowDialog();

			// Without confirmation, the dialog is disposed and the grid is not rebuilt.
			if (!formularioConsulta.flagRetorno)
			{
				formularioConsulta.Dispose();
				return;
			}

			int notaInicial = 0;
			int notaFinal = 0;
			int lote = 0;

			// The values are copied before Dispose, for the same reason as in the cancel handler.
			notaInicial = formularioConsulta.notaInicial;
			notaFinal = formularioConsulta.notaFinal;
			lote = formularioConsulta.Lote;

			formularioConsulta.Dispose();

			// The grid is rebuilt and then placed on the panel before rows are added.
			montaGradeResumo();
			painelResumoNFeLote.Controls.Add(_gridResumo);

			Classe.Sessao = _sessaoAmbiente;

			OracleConnection Conn = Classe.ConexaoBanco();

			// The company, branch, range, lot and the form's _numeroSerie go in. The rows come
			// back through the output cursor.
			OracleCommand Comm = Classe.ConexaoComando("pkgnfe.nfe_consulta_impresao");

			Comm.Connection = Conn;

			Comm.CommandType = CommandType.StoredProcedure;

			Comm.Parameters.Add("p_empresa", OracleType.Number, 3).Value = _empresa;
			Comm.Parameters.Add("p_filial", OracleType.Number, 3).Value = _filial;
			Comm.Parameters.Add("p_nota_inicial", OracleType.Number, 10).Value = notaInicial;
			Comm.Parameters.Add("p_nota_final", OracleType.Number, 10).Value = notaFinal;
			Comm.Parameters.Add("p_serie", OracleType.VarChar, 2).Value = _numeroSerie;
			Comm.Parameters.Add("p_lote", OracleType.Number, 10).Value = lote;
			Comm.Parameters.Add("cur_nfe_consulta_impresao", OracleType.Cursor).Direction = ParameterDirection.Output;

			try
			{
				Conn.Open();
				OracleDataReader lerResultado = Classe.DBReader();
				lerResultado = Comm.ExecuteReader();
				// linha is the row index for the e-mail image. It starts at 1 and goes up by one
				// per record, while the checkbox calls use the grid's last row.
				int linha = 1;

				while (lerResultado.Read())
				{
					// AddItem splits the string on tabs into columns. The only difference between
					// the two branches is that the column after "impressa" holds titulo_padrao
					// only when _permiteUsoBoleto3000 is "S".
					if (_permiteUsoBoleto3000 == "S")
					{
						_gridResumo.AddItem(
							lerResultado["nota_fiscal"] + "\t" +
							lerResultado["serie"] + "\t" +
							lerResultado["cliente"] + "\t" +
							lerResultado["emissao"] + "\t" +
							lerResultado["chave_nfe"] + "\t" +
							lerResultado["obs"] + "\t" +
							"" + "\t" +
							lerResultado["impressa"] + "\t" +
							lerResultado["titulo_padrao"] + "\t" + "" + "\t" + "");
					}
					else
					{
						_gridResumo.AddItem(
							lerResultado["nota_fiscal"] + "\t" +
							lerResultado["serie"] + "\t" +
							lerResultado["cliente"] + "\t" +
							lerResultado["emissao"] + "\t" +
							lerResultado["chave_nfe"] + "\t" +
							lerResultado["obs"] + "\t" +
							"" + "\t" +
							lerResultado["impressa"] + "\t" +
							"" + "\t" + "" + "\t" + "" + "\t" + "");
					}

					// An empty email field shows the not-sent image in column 5; any other value
					// shows the sent image.
					if (lerResultado["email"].ToString() == "")
						_gridResumo.SetCellImage(linha, 5, Properties.Resources.nao_enviado);
					else
						_gridResumo.SetCellImage(linha, 5, Properties.Resources.enviado);

					linha++;

					// Columns 6, 9, 10 and 11 of each new row start as unchecked checkboxes.
					_gridResumo.SetCellCheck(_gridResumo.Rows.Count - 1, 6, CheckEnum.Unchecked);
					_gridResumo.SetCellCheck(_gridResumo.Rows.Count - 1, 9, CheckEnum.Unchecked);
					_gridResumo.SetCellCheck(_gridResumo.Rows.Count - 1, 10, CheckEnum.Unchecked);
					_gridResumo.SetCellCheck(_gridResumo.Rows.Count - 1, 11, CheckEnum.Unchecked);
				}
			}
			catch (Exception ex)
			{
				Comm.Dispose();
				Conn.Close();
				Conn.Dispose();

				// The error is only shown; any rows added before the failure stay in the grid.
				MessageBox.Show("Não foi possível obter o intervalo de Notas Fiscais.\n\n" + ex.Message, "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			finally
			{
				Comm.Dispose();
				Conn.Close();
				Conn.Dispose();
			}
		}

		/// <summary>
		/// Runs the same search as btBuscarNFautorizadas_Click without a dialog. It uses the range
		/// from its arguments and a lot of 0, and fills _gridResumo in the same way.
		/// </summary>
		private void BuscarNFautorizadas_data(int notainicial, int notafinal)
		{
			int notaInicial = 0;
			int notaFinal = 0;
			int lote = 0;

			notaInicial = notainicial;
			notaFinal = notafinal;
			lote = 0;

			montaGradeResumo();
			// Each call rebuilds the grid and adds it to the panel again before loading.
			painelResumoNFeLote.Controls.Add(_gridResumo);

			Classe.Sessao = _sessaoAmbiente;

			OracleConnection Conn = Classe.ConexaoBanco();

			OracleCommand Comm = Classe.ConexaoComando("pkgnfe.nfe_consulta_impresao");

			Comm.Connection = Conn;

			Comm.CommandType = CommandType.StoredProcedure;

			Comm.Parameters.Add("p_empresa", OracleType.Number, 3).Value = _empresa;
			Comm.Parameters.Add("p_filial", OracleType.Number, 3).Value = _filial;
			Comm.Parameters.Add("p_nota_inicial", OracleType.Number, 10).Value = notaInicial;
			Comm.Parameters.Add("p_nota_final", OracleType.Number, 10).Value = notaFinal;
			Comm.Parameters.Add("p_serie", OracleType.VarChar, 2).Value = _numeroSerie;
			Comm.Parameters.Add("p_lote", OracleType.Number, 10).Value = lote;
			Comm.Parameters.Add("cur_nfe_consulta_impresao", OracleType.Cursor).Direction = ParameterDirection.Output;

			try
			{
				Conn.Open();
				OracleDataReader lerResultado = Classe.DBReader();
				lerResultado = Comm.ExecuteReader();
				int linha = 1;

				while (lerResultado.Read())
				{
					if (_permiteUsoBoleto3000 == "S")
					{
						_gridResumo.AddItem(
							lerResultado["nota_fiscal"] + "\t" +
							lerResultado["serie"] + "\t" +
							lerResultado["cliente"] + "\t" +
							lerResultado["emissao"] + "\t" +
							lerResultado["chave_nfe"] + "\t" +
							lerResultado["obs"] + "\t" +
							"" + "\t" +
							lerResultado["impressa"] + "\t" +
							lerResultado["titulo_padrao"] + "\t" + "" + "\t" + "");
					}
					else
					{
						_gridResumo.AddItem(
							lerResultado["nota_fiscal"] + "\t" +
							lerResultado["serie"] + "\t" +
							lerResultado["cliente"] + "\t" +
							lerResultado["emissao"] + "\t" +
							lerResultado["chave_nfe"] + "\t" +
							lerResultado["obs"] + "\t" +
							"" + "\t" +
							lerResultado["impressa"] + "\t" +
							"" + "\t" + "" + "\t" + "" + "\t" + "");
					}

					// Same rule as the dialog search: an empty email shows the not-sent image in
					// column 5, and any other value shows the sent image.
					if (lerResultado["email"].ToString() == "")
						_gridResumo.SetCellImage(linha, 5, Properties.Resources.nao_enviado);
					else
						_gridResumo.SetCellImage(linha, 5, Properties.Resources.enviado);

					linha++;

					// The same four checkbox columns are reset for every row loaded.
					_gridResumo.SetCellCheck(_gridResumo.Rows.Count - 1, 6, CheckEnum.Unchecked);
					_gridResumo.SetCellCheck(_gridResumo.Rows.Count - 1, 9, CheckEnum.Unchecked);
					_gridResumo.SetCellCheck(_gridResumo.Rows.Count - 1, 10, CheckEnum.Unchecked);
					_gridResumo.SetCellCheck(_gridResumo.Rows.Count - 1, 11, CheckEnum.Unchecked);
				}
			}
			catch (Exception ex)
			{
				Comm.Dispose();
				Conn.Close();
				Conn.Dispose();

				// As in the dialog search, a failure is only reported in a message box.
				MessageBox.Show("Não foi possível obter o intervalo de Notas Fiscais.\n\n" + ex.Message, "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			finally
			{
				Comm.Dispose();
				Conn.Close();
				Conn.Dispose();
			}
		}
		#endregion
	}
}

// Stand-in da biblioteca NFe_Util_2G (componente fiscal de terceiros): classe Util com só os membros que os
// programas chamam. Este arquivo: construtor, apoio comum (formatação de números e datas, elementos XML,
// códigos de UF) e a chave de acesso com o dígito módulo 11.
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace NFe_Util_2G
{
    public partial class Util
    {
        public Util() { }

        internal const string NsNFe = "http://www.portalfiscal.inf.br/nfe";
        internal const string NsCTe = "http://www.portalfiscal.inf.br/cte";
        internal const string Declaracao = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>";
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly Regex RxEntidade = new Regex(@"&(?!(amp|lt|gt|quot|apos|#\d+|#x[0-9a-fA-F]+);)");

        /// <summary>Texto da versão da biblioteca.</summary>
        public string Versao()
        {
            return "NFe_Util_2G " + typeof(Util).Assembly.GetName().Version + " (stand-in local: leiautes NF-e 1.10/2.00/3.10/4.00, SEFAZ em " + UrlSefaz() + ")";
        }

        #region Apoio: elementos, números e datas
        // Escapa o texto para XML sem escapar de novo as entidades que o chamador já pôs (ex.: "&amp;").
        static string Esc(string v) => v == null ? "" : RxEntidade.Replace(v.Trim(), "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        // Elemento obrigatório.
        static string T(string nome, string v) => "<" + nome + ">" + Esc(v) + "</" + nome + ">";
        static string T(string nome, double v, int dec) => T(nome, Num(v, dec));
        // Elemento só quando há valor.
        static string E(string nome, string v) => string.IsNullOrWhiteSpace(v) ? "" : T(nome, v);
        static string E(string nome, double v, int dec) => v == 0 ? "" : T(nome, v, dec);
        // Grupo só quando tem conteúdo.
        static string G(string nome, params string[] filhos)
        {
            string c = string.Concat(filhos);
            return c.Length == 0 ? "" : "<" + nome + ">" + c + "</" + nome + ">";
        }
        static string Num(double v, int dec) => Math.Round(v, dec, MidpointRounding.AwayFromZero).ToString("F" + dec, Inv);
        // Número com casas decimais variáveis (mín..máx), ex.: vUnCom 2..10.
        static string NumV(double v, int min, int max) =>
            Math.Round(v, max, MidpointRounding.AwayFromZero).ToString("0." + new string('0', min) + new string('#', max - min), Inv);
        // Número que chega como texto (do banco, na cultura pt-BR ou invariante).
        static double Valor(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return 0;
            s = s.Trim();
            if (s.Contains(",")) s = s.Replace(".", "").Replace(",", ".");
            double d;
            return double.TryParse(s, NumberStyles.Float, Inv, out d) ? d : 0;
        }
        static string Dig(string s) => s == null ? "" : new string(s.Where(char.IsDigit).ToArray());
        static string Data(DateTime d) => d.ToString("yyyy-MM-dd", Inv);
        static string DataHora(DateTime d)
        {
            string z = d.ToString("zzz", Inv);
            return d.ToString("yyyy-MM-dd'T'HH:mm:ss", Inv) + z;
        }
        static DateTime? LerData(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            DateTime d;
            string[] formatos = { "yyyy/MM/dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss", "dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy", "yyyy-MM-dd" };
            if (DateTime.TryParseExact(s.Trim(), formatos, Inv, DateTimeStyles.None, out d)) return d;
            if (DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.None, out d)) return d;
            if (DateTime.TryParse(s, Inv, DateTimeStyles.None, out d)) return d;
            return null;
        }
        // Data AAAA-MM-DD a partir de texto.
        static string Data(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "";
            if (Regex.IsMatch(s.Trim(), @"^\d{4}-\d{2}-\d{2}")) return s.Trim().Substring(0, 10);
            DateTime? d = LerData(s);
            return d.HasValue ? Data(d.Value) : s.Trim();
        }
        // Data e hora UTC (AAAA-MM-DDThh:mm:ssTZD) a partir de texto.
        static string DataHora(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "";
            s = s.Trim();
            if (Regex.IsMatch(s, @"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}([+-]\d{2}:\d{2})$")) return s;
            if (Regex.IsMatch(s, @"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}$")) return DataHora(DateTime.ParseExact(s, "yyyy-MM-dd'T'HH:mm:ss", Inv));
            DateTime? d = LerData(s);
            return d.HasValue ? DataHora(d.Value) : s;
        }

        static readonly string[] UFs = { "RO11", "AC12", "AM13", "RR14", "PA15", "AP16", "TO17", "MA21", "PI22", "CE23", "RN24", "PB25",
            "PE26", "AL27", "SE28", "BA29", "MG31", "ES32", "RJ33", "SP35", "PR41", "SC42", "RS43", "MS50", "MT51", "GO52", "DF53", "AN91" };
        // Código IBGE da UF a partir da sigla (ou do próprio código).
        internal static string CodigoUF(string uf)
        {
            if (string.IsNullOrWhiteSpace(uf)) return "";
            uf = uf.Trim().ToUpperInvariant();
            if (Dig(uf).Length >= 2 && Dig(uf) == uf) return uf.Substring(0, 2);
            string achado = UFs.FirstOrDefault(u => u.StartsWith(uf.Length >= 2 ? uf.Substring(uf.Length - 2) : uf));
            return achado == null ? "" : achado.Substring(2);
        }
        #endregion

        #region Chave de acesso
        /// <summary>Dígito verificador módulo 11 (pesos 2..9 da direita para a esquerda; resto 0 ou 1 dá 0).</summary>
        internal static int DigitoModulo11(string numero)
        {
            int soma = 0, peso = 2;
            for (int i = numero.Length - 1; i >= 0; i--)
            {
                soma += (numero[i] - '0') * peso;
                peso = peso == 9 ? 2 : peso + 1;
            }
            int resto = soma % 11;
            return resto < 2 ? 0 : 11 - resto;
        }

        /// <summary>Chave de acesso dos leiautes 2.00/3.10/4.00: cUF AAMM CNPJ mod série nNF tpEmis cNF(8) cDV. 5601 = OK.</summary>
        public int CriaChaveNFe2G(string cUF, string ano, string mes, string CNPJ, string mod, string serie, string nNF, string tpEmis,
            string codigoSeguranca, ref string cNF, ref string cNFGerado, ref string cDV, ref string chaveNFe)
        {
            return MontaChave(cUF, ano, mes, CNPJ, mod, serie, nNF, tpEmis, codigoSeguranca, 8, ref cNF, ref cNFGerado, ref cDV, ref chaveNFe);
        }

        /// <summary>Chave de acesso do leiaute 1.10 (sem tpEmis; cNF com 9 dígitos). 5601 = OK.</summary>
        public int CriaChaveNFe(string cUF, string ano, string mes, string CNPJ, string mod, string serie, string nNF,
            string codigoSeguranca, ref string cNF, ref string cNFGerado, ref string cDV, ref string chaveNFe)
        {
            return MontaChave(cUF, ano, mes, CNPJ, mod, serie, nNF, null, codigoSeguranca, 9, ref cNF, ref cNFGerado, ref cDV, ref chaveNFe);
        }

        int MontaChave(string cUF, string ano, string mes, string CNPJ, string mod, string serie, string nNF, string tpEmis,
            string codigoSeguranca, int tamanhoCNF, ref string cNF, ref string cNFGerado, ref string cDV, ref string chaveNFe)
        {
            string erro = null;
            Func<string, int, int, string, string> campo = (v, min, max, nome) =>
            {
                v = (v ?? "").Trim();
                if (erro != null) return "";
                if (v.Length < min || v.Length > max || Dig(v) != v) { erro = nome + " inválido: '" + v + "'"; return ""; }
                return v.PadLeft(max, '0');
            };
            if ((ano ?? "").Trim().Length == 4) ano = ano.Trim().Substring(2);
            if ((CNPJ ?? "").Trim().Length == 11) CNPJ = CNPJ.Trim().PadLeft(14, '0');
            string uf = campo(cUF, 2, 2, "Código da UF");
            string aa = campo(ano, 2, 2, "Ano");
            string mm = campo(mes, 1, 2, "Mês");
            string cnpj = campo(CNPJ, 14, 14, "CNPJ do emitente");
            string md = campo(mod, 2, 2, "Modelo");
            string se = campo(serie, 1, 3, "Série");
            string nf = campo(nNF, 1, 9, "Número da NF");
            string te = tpEmis == null ? "" : campo(tpEmis, 1, 1, "Tipo de emissão");
            if (erro == null && UFs.All(u => u.Substring(2) != uf)) erro = "Código da UF inexistente: " + uf;
            if (erro == null && (int.Parse(mm) < 1 || int.Parse(mm) > 12)) erro = "Mês inválido: " + mm;
            if (erro == null && long.Parse(nf) == 0) erro = "Número da NF não pode ser zero";
            if (erro == null && tpEmis != null && te == "0") erro = "Tipo de emissão inválido: 0";
            if (erro != null)
            {
                cNF = erro;
                cNFGerado = "";
                cDV = "";
                chaveNFe = "";
                return 5602;
            }
            // cNF: o código de segurança quando já é numérico; senão derivado dele e dos dados da nota.
            string codigo = (codigoSeguranca ?? "").Trim();
            string numero;
            if (codigo.Length > 0 && codigo.Length <= tamanhoCNF && Dig(codigo) == codigo)
                numero = codigo.PadLeft(tamanhoCNF, '0');
            else
            {
                byte[] h;
                using (var sha = SHA1.Create())
                    h = sha.ComputeHash(Encoding.UTF8.GetBytes(codigo + "|" + uf + aa + mm + cnpj + md + se + nf + te));
                ulong v = BitConverter.ToUInt64(h, 0) % (ulong)Math.Pow(10, tamanhoCNF);
                numero = v.ToString(Inv).PadLeft(tamanhoCNF, '0');
            }
            if (long.Parse(numero) == long.Parse(nf)) numero = ((long.Parse(numero) + 1) % (long)Math.Pow(10, tamanhoCNF)).ToString(Inv).PadLeft(tamanhoCNF, '0');
            string semDigito = uf + aa + mm.PadLeft(2, '0') + cnpj + md + se + nf + te + numero;
            int dv = DigitoModulo11(semDigito);
            cNF = numero;
            cNFGerado = numero;
            cDV = dv.ToString(Inv);
            chaveNFe = semDigito + cDV;
            return 5601;
        }
        #endregion
    }
}

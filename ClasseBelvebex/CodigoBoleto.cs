// Classe própria do projeto, escrita de novo: cálculos do boleto bancário (padrão FEBRABAN):
// campo livre por banco, nosso número, código de barras de 44 posições e linha digitável.
using System;
using System.Text;

namespace Belvebex
{
    public static class CodigoBoleto
    {
        private static readonly DateTime DataBase = new DateTime(1997, 10, 7);

        /// <summary>Dígito módulo 10 (pesos 2,1 da direita para a esquerda; produtos > 9 somam os algarismos).</summary>
        public static int Modulo10(string numero)
        {
            int soma = 0, peso = 2;
            for (int i = numero.Length - 1; i >= 0; i--)
            {
                int produto = (numero[i] - '0') * peso;
                soma += produto / 10 + produto % 10;
                peso = peso == 2 ? 1 : 2;
            }
            return (10 - soma % 10) % 10;
        }

        /// <summary>Soma módulo 11 com pesos 2..pesoMaximo da direita para a esquerda; devolve o resto.</summary>
        public static int RestoModulo11(string numero, int pesoMaximo)
        {
            int soma = 0, peso = 2;
            for (int i = numero.Length - 1; i >= 0; i--)
            {
                soma += (numero[i] - '0') * peso;
                peso = peso == pesoMaximo ? 2 : peso + 1;
            }
            return soma % 11;
        }

        /// <summary>Dígito do código do banco impresso ao lado dele (001-9, 237-2, 341-7): módulo 11, pesos 2..9; 10 e 11 viram 0.</summary>
        public static int DigitoBanco(string banco)
        {
            int digito = 11 - RestoModulo11(banco, 9);
            return digito >= 10 ? 0 : digito;
        }

        /// <summary>Dígito verificador geral do código de barras (módulo 11, pesos 2..9; 0, 10 e 11 viram 1).</summary>
        public static int DigitoCodigoBarras(string numero43)
        {
            int digito = 11 - RestoModulo11(numero43, 9);
            return (digito == 0 || digito == 10 || digito == 11) ? 1 : digito;
        }

        /// <summary>Fator de vencimento: dias desde 07/10/1997; depois de 9999 recomeça em 1000 (22/02/2025).</summary>
        public static int FatorVencimento(DateTime vencimento)
        {
            int dias = (vencimento.Date - DataBase).Days;
            return dias > 9999 ? (dias - 10000) % 9000 + 1000 : dias;
        }

        /// <summary>Código de barras: banco(3) moeda 9, DV, fator(4), valor(10), campo livre(25).</summary>
        public static string CodigoBarras(string banco, DateTime vencimento, decimal valor, string campoLivre)
        {
            string numero43 = banco + "9" + FatorVencimento(vencimento).ToString("0000") +
                         ((long)Math.Round(valor * 100m)).ToString("0000000000") + campoLivre;
            if (numero43.Length != 43)
                throw new ArgumentException("Código de barras com tamanho inválido: " + numero43);
            return numero43.Substring(0, 4) + DigitoCodigoBarras(numero43) + numero43.Substring(4);
        }

        /// <summary>Linha digitável: três campos com DV módulo 10, o DV geral e fator + valor.</summary>
        public static string LinhaDigitavel(string codigo)
        {
            string campoLivre = codigo.Substring(19, 25);
            string campo1 = codigo.Substring(0, 4) + campoLivre.Substring(0, 5);
            string campo2 = campoLivre.Substring(5, 10);
            string campo3 = campoLivre.Substring(15, 10);
            campo1 += Modulo10(campo1);
            campo2 += Modulo10(campo2);
            campo3 += Modulo10(campo3);
            return campo1.Substring(0, 5) + "." + campo1.Substring(5) + " " +
                   campo2.Substring(0, 5) + "." + campo2.Substring(5) + " " +
                   campo3.Substring(0, 5) + "." + campo3.Substring(5) + " " +
                   codigo.Substring(4, 1) + " " + codigo.Substring(5, 14);
        }

        /// <summary>
        /// Campo livre (25 posições) e nosso número impresso, conforme o banco da conta:
        /// 001 Banco do Brasil (convênio de 7 posições, ou de até 6 com nosso número de 5),
        /// 341 Itaú, e nos demais o leiaute do 237 Bradesco (agência, carteira, nosso número de 11, conta).
        /// </summary>
        public static string CampoLivre(string banco, string agencia, string conta, string carteira, string convenio,
                                        long sequencial, out string nossoNumero)
        {
            agencia = Digitos(agencia);
            conta = Digitos(conta);
            carteira = Digitos(carteira);
            convenio = Digitos(convenio);
            switch (banco)
            {
                case "001":
                    if (convenio.Length > 6)
                    {
                        nossoNumero = Ajusta(convenio, 7) + Ajusta(sequencial.ToString(), 10);
                        return "000000" + nossoNumero + Ajusta(carteira, 2);
                    }
                    nossoNumero = Ajusta(convenio, 6) + Ajusta(sequencial.ToString(), 5);
                    return nossoNumero + Ajusta(agencia, 4) + Ajusta(conta, 8) + Ajusta(carteira, 2);
                case "341":
                    {
                        string nn = Ajusta(sequencial.ToString(), 8);
                        string cart = Ajusta(carteira, 3), ag = Ajusta(agencia, 4), cc = Ajusta(conta, 5);
                        int dacNosso = Modulo10(ag + cc + cart + nn);
                        nossoNumero = cart + "/" + nn + "-" + dacNosso;
                        return cart + nn + dacNosso + ag + cc + Modulo10(ag + cc) + "000";
                    }
                default:
                    {
                        string nn = Ajusta(sequencial.ToString(), 11);
                        string cart = Ajusta(carteira, 2);
                        int resto = RestoModulo11(cart + nn, 7);
                        string dv = resto == 0 ? "0" : resto == 1 ? "P" : (11 - resto).ToString();
                        nossoNumero = cart + "/" + nn + "-" + dv;
                        return Ajusta(agencia, 4) + cart + nn + Ajusta(conta, 7) + "0";
                    }
            }
        }

        /// <summary>Só os algarismos do texto.</summary>
        public static string Digitos(string texto)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in texto ?? "")
                if (c >= '0' && c <= '9')
                    sb.Append(c);
            return sb.ToString();
        }

        /// <summary>Completa com zeros à esquerda ou fica com as últimas `tamanho` posições.</summary>
        private static string Ajusta(string numero, int tamanho)
        {
            numero = numero.PadLeft(tamanho, '0');
            return numero.Substring(numero.Length - tamanho);
        }
    }
}

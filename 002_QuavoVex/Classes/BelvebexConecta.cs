// Classe própria do projeto (ausente do código original), escrita de novo: dados da conexão do programa
// em execução. Sessao é o valor do argumento -s da linha de comando (o mesmo que o Load lê).
using System;

namespace Belvebex
{
    public sealed class BelvebexConecta
    {
        private static readonly BelvebexConecta padrao = new BelvebexConecta();

        public static BelvebexConecta Default => padrao;

        private string _sessao;

        public string Sessao
        {
            get
            {
                if (_sessao == null)
                {
                    _sessao = "";
                    foreach (string argumento in Environment.GetCommandLineArgs())
                        if (argumento.StartsWith("-s"))
                            _sessao = argumento.Substring(2);
                }
                return _sessao;
            }
        }
    }
}

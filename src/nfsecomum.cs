using System;

namespace nfsecomum
{
    /// <summary>
    /// Contrato pelo qual o programa hospedeiro chama um plug-in de município.
    /// </summary>
    public interface IPluginSolucao
    {
        void Versao(ref string versao);
        void RetornaURLs(ref string producao, ref string homologacao);
    }

    /// <summary>
    /// Registro do plug-in: uma linha com data e hora na saída de erro.
    /// </summary>
    public static class Log
    {
        public static void WriteLine(string mensagem)
        {
            Console.Error.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + mensagem);
        }
    }
}

using System;
using System.Text;
using System.Linq;

namespace Atualizacao
{
    public class Licenca
    {
        /// <summary>
        /// Obter código de licença de uso por código do usuário
        /// </summary>
        /// <param name="ChaveUnica">Ex: NomeDoSeuPrograma</param>
        public static string LicencaPeloCodigoUsuarioObter(string UsuarioCodigo, string ChaveUnica = "Garvetra")
        {
            // separar o código do usuário
            string codigoBase = Encoding.UTF8.GetString(Convert.FromBase64String(UsuarioCodigo).Reverse<byte>().ToArray());
            // Obter código de licença de uso
            string licenca = LicencaPeloCodigoBaseObter(codigoBase, ChaveUnica);
            return licenca;
        }

        /// <summary>
        /// Obter código de licença de uso
        /// </summary>
        /// <param name="CodigoBase">SerialDoVolumeA65CD456234Mac001122AE44BB99</param>
        /// <param name="ChaveUnica">Ex: NomeDoSeuPrograma</param>
        public static string LicencaPeloCodigoBaseObter(string CodigoBase, string ChaveUnica = "Garvetra")
        {
            // Obter código de licença de uso
            string licenca = Util.SHA1HashObter(ChaveUnica + CodigoBase);
            return licenca;
        }

        /// <summary>
        /// Obter código de usuário
        /// </summary>
        public static string LicencaCodigoUsuarioObter()
        {
            string serial = Util.VolumeSerialNumberObter();
            string mac = Util.EnderecoMac1Obter();
            string evaluationKey = serial + mac;
            // Bytes are reversed before Base64, and LicencaPeloCodigoUsuarioObter reverses them
            // back after decoding, so both must change together. Example: "AB" gives bytes 41 42,
            // reversed 42 41, encoded "QkE=".
            string codigoUsuario = Convert.ToBase64String(Encoding.UTF8.GetBytes(evaluationKey).Reverse<byte>().ToArray());
            return codigoUsuario;
        }

        /// <summary>
        /// Obter licença local
        /// </summary>
        /// <param name="ChaveUnica">Ex: NomeDoSeuPrograma</param>
        public static string LicencaLocalObter(string ChaveUnica = "Garvetra")
        {
            // Serial comes before MAC, as in LicencaCodigoUsuarioObter, so this matches the
            // license issued from the user code.
            return LicencaPeloCodigoBaseObter(Util.VolumeSerialNumberObter() + Util.EnderecoMac1Obter(), ChaveUnica);
        }
    }
}

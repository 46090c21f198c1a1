// Stand-in da biblioteca MessagingToolkit.QRCode: o QRCodeEncoder com só os membros que o programa 001 usa;
// a codificação do QR Code é feita pelo pacote QRCoder.
using System.Drawing;
using QRCoder;

namespace MessagingToolkit.QRCode.Codec
{
    public class QRCodeEncoder
    {
        public enum ENCODE_MODE { BYTE }
        public enum ERROR_CORRECTION { Q }

        public QRCodeEncoder() { }

        public Color QRCodeBackgroundColor { get; set; } = Color.White;
        public Color QRCodeForegroundColor { get; set; } = Color.Black;
        public string CharacterSet { get; set; } = "UTF-8";
        public ENCODE_MODE QRCodeEncodeMode { get; set; } = ENCODE_MODE.BYTE;
        public int QRCodeScale { get; set; } = 4;
        /// <summary>Versão (tamanho) do símbolo; 0 = a menor que comporta o conteúdo.</summary>
        public int QRCodeVersion { get; set; } = 0;
        public ERROR_CORRECTION QRCodeErrorCorrect { get; set; } = ERROR_CORRECTION.Q;

        /// <summary>Imagem do QR Code do conteúdo (modo byte, correção Q), QRCodeScale pixels por módulo.</summary>
        public Image Encode(string conteudo)
        {
            using (var gerador = new QRCodeGenerator())
            using (var dados = gerador.CreateQrCode(conteudo ?? "", QRCodeGenerator.ECCLevel.Q,
                       forceUtf8: CharacterSet == "UTF-8", utf8BOM: false, eciMode: QRCodeGenerator.EciMode.Default,
                       requestedVersion: QRCodeVersion > 0 ? QRCodeVersion : -1))
            using (var codigo = new QRCoder.QRCode(dados))
                return codigo.GetGraphic(QRCodeScale > 0 ? QRCodeScale : 1, QRCodeForegroundColor, QRCodeBackgroundColor, true);
        }
    }
}

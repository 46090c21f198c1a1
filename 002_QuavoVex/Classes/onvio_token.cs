// Classes próprias do projeto (ausentes do código original), escritas de novo: objetos JSON da Onvio
// (token OAuth e retorno do envio de lote de notas).
namespace QuavoVex
{
    public class onvio_token
    {
        public class Rootobject
        {
            public string refresh_token { get; set; }
            public string access_token { get; set; }
        }

        public class Rootobject_retorno
        {
            public Status status { get; set; }
            public string id { get; set; }
        }

        public class Status
        {
            public string code { get; set; }
            public string message { get; set; }
        }
    }
}

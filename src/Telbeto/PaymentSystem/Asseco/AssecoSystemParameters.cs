using Telbeto.PaymentSystem.Sdk;

namespace Telbeto.PaymentSystem.Asseco
{
    public sealed class AssecoSystemParameters : SystemParametersBase
    {
        /// <summary>
        /// Adı
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Sifre
        /// </summary>
        [SystemParameter(Sensetive = true)]
        public string Password { get; set; }

        /// <summary>
        /// Mağaza No
        /// </summary>
        public string ClientId { get; set; }

        /// <summary>
        /// Mağaza group no
        /// </summary>
        public string GroupId { get; set; }

        /// <summary>
        /// 3D Mağaza Anahtarı
        /// </summary>
        [SystemParameter(Sensetive = true)]
        public string StoreKey { get; set; }

        /// <summary>
        /// Host
        /// </summary>
        [SystemParameter(Editable = false)]
        public string Host { get; set; } = "https://www.sanalakpos.com/servlet/cc5ApiServer";

        [SystemParameter(Editable = false)]
        public string SecurePaymentURL { get; set; } = "https://www.sanalakpos.com/servlet/est3Dgate";

        public string Model { get; set; } = "3d";
    }
}

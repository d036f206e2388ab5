namespace Ixmero
{
    /// <summary>Menu names; the menu screens themselves are not part of the program.</summary>
    public static class MenuUI
    {
        /// <summary>Russian name of a look, as the menu shows it.</summary>
        public static string LookLabel(IxmeroFace.Look look)
        {
            switch (look)
            {
                case IxmeroFace.Look.White: return "Белый";
                case IxmeroFace.Look.NeonGrid: return "Неон с сеткой";
                case IxmeroFace.Look.NeonNoGrid: return "Неон без сетки";
                case IxmeroFace.Look.Original: return "Родной";
                case IxmeroFace.Look.WhiteGlow: return "Белое сияние";
                case IxmeroFace.Look.Code: return "Код";
                default: return look.ToString();
            }
        }
    }
}

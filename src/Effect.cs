/*
 * A type code and three integer parameters, used for immunities and specials.
 */
namespace WTD_Editor
{
    public class Effect
    {
        public int type, param1, param2, param3;
    }
}

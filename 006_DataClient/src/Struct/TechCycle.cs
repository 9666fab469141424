using System;

namespace DataClient.Struct
{
    public class TechCycle
    {
        /// <summary>
        /// The values are the signed byte sent in each cycle record. errno cycles are dropped from
        /// time lines.
        /// </summary>
        public enum Oper : sbyte
        {
            errno = -128, /* не работает */
            end_cycle_manual = -1, /* окончание по переключению ADD*/
            end_cycle = 0, /* окончание*/
            unload_load = 1, /* выгрузить и загрузить шихту*/
            vac_priv = 2,
            priv = 5,
            cool_priv = 6,
            look_priv = 7, /* смотровое окно трансп. реторты $10$*/
            vac_plav = 8, /* откачка печи $10$*/
            melt_bath = 9, /* расплав ванны */
            plav = 10,
            VUR = 11, /* перезаправка */
            cool_plav = 12, /* охлаждение печи */
            unload_kit = 13, /* разгрузить контейнер */
            vac_oplav = 14, /* откачка после оплавления*/
            oplav = 15, /* оплавление слитка */
            cool_oplav = 16, /* охлаждение слитка */
            flow_metal = 17,
            check_protect = 25 /* контроль сопроствлений $10$ */
        }
        public DateTime start;
        public SByte? index;
        /// <summary>
        /// Getting this with a null index throws. Codes not listed here pass through the cast
        /// unchanged.
        /// </summary>
        public Oper Operation { get => (Oper)index; set => index = (SByte)value; }
    }
}

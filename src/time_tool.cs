/*
 * Static helpers that format the current local time or a "yyyyMMddHHmmss" string, turn millisecond
 * counts into clock text, and build ids from the compact timestamp plus a wrapping counter.
 */
using System;
using System.Globalization;

namespace LorlaVel
{
    public class time_tool
    {
        /// <summary>
        /// Shared counter for get_next_number; it starts at 0, so the first call returns 1.
        /// </summary>
        static int g_number;
        //_format_b true "yyyy-MM-dd HH:mm:ss";
        //_format_b false "yyyyMMddHHmmss";
        public static string get_now_time(bool _format_b = true)
        {
            if (_format_b)
            {
                return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            }
            else
            {
                return DateTime.Now.ToString("yyyyMMddHHmmss");
            }

        }

        //"yyyyMMddHHmmss" -->HH:mm:ss
        public static string get_hh_mm_ss(string _time)
        {
            try
            {
                // Parses with the current culture; a null, malformed or impossible input throws
                // and the catch returns the input, or "" for null. "T" is the culture's long time
                // pattern.
                DateTime dateTime = DateTime.ParseExact(_time, "yyyyMMddHHmmss", CultureInfo.CurrentCulture);
                return dateTime.ToString("T");
            }
            catch (Exception)
            {
                return _time == null ? "" : _time;
            }
        }

        // yyyyMMddHHmmss" -->yyyy-MM-dd HH:mm:ss
        public static string get_yyyy_mm_dd_hh_mm_ss(string _time)
        {
            try
            {
                DateTime dateTime = DateTime.ParseExact(_time, "yyyyMMddHHmmss", CultureInfo.CurrentCulture);
                return dateTime.ToString("yyyy-MM-dd HH:mm:ss");
            }
            catch (Exception)
            {
                return _time == null ? "" : _time;
            }
        }
            //"yyyyMMddHHmmss" -->yyyy 年 MM 月 dd 日  HH 时 mm 分 ss 秒
            public static string get_yyyy_mm_dd_hh_mm_ss_by_str(string _time)
            {
                try
                {
                    DateTime dateTime = DateTime.ParseExact(_time, "yyyyMMddHHmmss", CultureInfo.CurrentCulture);
                    return dateTime.ToString("yyyy 年 MM 月 dd 日  HH 时 mm 分 ss 秒");
                }
                catch (Exception)
                {
                    return _time == null?"":_time;
                }
            }

            public static string get_time_str_by_ms(int _ms)
            {
                // For 3723004 ms: ms 4, s 3723, hh 1, s 123, mm 2, s 3, giving "01:02:03.4";
                // milliseconds are not padded and hours are not limited to 24.
                int ms = _ms % 1000;
                int s = _ms/1000;
                int hh = s / 3600;
                s = s - hh * 3600;
                int mm = s / 60;
                s  = s - mm * 60;

                return get_time_double_str(hh) + ":" + get_time_double_str(mm) + ":" + get_time_double_str(s) + "." + ms;
            }

            public static string get_mm_ss_time_str_by_ms(int _ms)
            {
               
                // Minutes are not reduced into hours: 3723004 ms gives "62:03".
                int s = _ms / 1000;
                int mm = s / 60;
                s = s - mm * 60;

                return get_time_double_str(mm) + ":" + get_time_double_str(s);
            }

            public static int get_next_number()
            {
                g_number++;
                // Counts 1 to 99999, then wraps to 0.
                if (g_number > 99999)
                {
                    g_number = 0;
                }

                return g_number;
            }

            public static string get_id()
            {
                // The counter is appended unpadded, so ids differ in length: the timestamp
                // followed by "7" or by "12345".
                string str = get_now_time(false);
                str += get_next_number();
                return str;
            }



            public static string get_date_yyyy_mm_dd()
            {
                return DateTime.Now.ToString("yyyy-MM-dd");
            }

            public static string get_date_hh_mm_ss()
            {
                // Uses the current culture's long time pattern.
                return DateTime.Now.ToLongTimeString();
            }

            public static string get_date_yyyy_mm_dd_hh_mm_ss()
            {
                return DateTime.Now.ToString("yyyyMMddHHmmss");
            }

            public static long get_timets()
            {
                long lTicks = DateTime.Now.Ticks;
                DateTime dtFrom = new DateTime(1970, 1, 1, 0, 0, 0, 0);
                // Uses local time, not UTC, so the value is offset from Unix milliseconds by the
                // local zone offset.
                return (lTicks - dtFrom.Ticks) / TimeSpan.TicksPerMillisecond;
            }

            public static long get_timess()
            {
                long lTicks = DateTime.Now.Ticks;
                DateTime dtFrom = new DateTime(1970, 1, 1, 0, 0, 0, 0);
                // The result is in 100-nanosecond ticks, not milliseconds or seconds.
                return lTicks - dtFrom.Ticks;
                
            }


            public static string get_time_double_str(int _num)
            {
                // Pads single digits to two places: 5 becomes "05", while 100 stays "100".
                if (_num < 10)
                {
                    return "0" + _num;
                }

                return "" + _num;
            }
    }
}

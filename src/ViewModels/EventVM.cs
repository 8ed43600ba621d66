/*
 * Wraps one AztEvent record as a display row, turning its EventType into a row colour, a label, a
 * side/hose text and a description. Every property reads Event each time it is read, so Event must
 * be set before any binding reads the row, or those reads throw. The class raises no change
 * notifications, so a new value in Event shows only when the view re-reads the row. Description
 * resolves error codes through the two static code tables and parameter numbers through
 * ParametersDescriptions.Descr. Codes or numbers missing from a table fall back to their plain
 * number.
 */
using System.Windows.Controls;
using System.Collections.Generic;
using static Telrovik.Models.Pump.AztAsync;
using System.Windows.Media;

namespace Telrovik.ViewModels
{
    public class EventVM
    {
        /// <summary>
        /// Shared by every row and keyed by the event's ErrorCode. Read for fatal errors and,
        /// first, for error resets.
        /// </summary>
        static Dictionary<int, string> FatalErrors = new Dictionary<int, string>()
        {
            [0] = "Ошибка суммарных счётчиков",
            [1] = "Ошибка восстановления исходного состояния",
            [2] = "Ошибка восстановления основных параметов контроллера",
            [3] = "Ошибка восстановления параметров связи",
            [4] = "Ошибка восстановления параметров отображения информации",
            [5] = "Ошибка восстановлени параметров датчиков",
            [6] = "Ошибка восстановления таймаутов отпуска",
            [7] = "Ошибка восстановления весовых коэффициентов",
            [8] = "Ошибка восстановления параметров доз снижения",
            [9] = "Ошибка связи с модулем расширения 1",
            [10] = "Ошибка связи с модулем расширения 2",
            [11] = "Ошибка связи с модулем расширения 3",
            [12] = "Ошибка связи с модулем расширения 4",
            [13] = "Ошибка связи с модулем расширения 5",
            [14] = "Ошибка восстановления readonly параметров",
            [15] = "Ошибка восстановления параметров кол-ва импульсов на литр",
            [16] = "Ошибка неверное время RTC",
            [17] = "Ошибка. неиправность flash памяти",
            [18] = "Неподходящая метрологическая часть"
        };

        /// <summary>
        /// Keyed by ErrorCode for ordinary errors. Its keys 0–8 are also keys of FatalErrors, so
        /// for resets this table is never the one that matches.
        /// </summary>
        static Dictionary<int, string> Errors = new Dictionary<int, string>()
        {
            [0] = "E-01 ошибка реверса",
            [1] = "E-02 ошибка имп канала А",
            [2] = "E-03 ошибка имп канала B",
            [3] = "E-04 отпуск прерыван кассиром",
            [4] = "E-05 отпуск прерыван изз-за отсутсвия течения продукта",
            [5] = "E-06 по осутсвию связи с can шиной",
            [6] = "E-07 предыдущий отпуск был прерыван отключением питания",
            [7] = "E-08 отпуск прерыван по отсутсвию связи с системой управления",
            [8] = "E-09 отсутвия данных о температуре продукта"
        };

        /// <summary>
        /// Colour groups follow the event kinds: setting changes aquamarine, errors and resets
        /// pink, overflow and emergency-issue confirmation blue, emergency-issue start lime, and
        /// anything else white.
        /// </summary>
        public SolidColorBrush Background
        {
            get
            {
                switch (Event.EventType)
                {
                    case AztEventTypes.ET_CHANGED_ADJUSTMENT_RATIO: return Brushes.Aquamarine;
                    case AztEventTypes.ET_CHANGED_DATETIME: return Brushes.Aquamarine;
                    case AztEventTypes.ET_CHANGED_PARAMETER_VALUE: return Brushes.Aquamarine;
                    case AztEventTypes.ET_OCCURRED_ERROR: return Brushes.Pink;
                    case AztEventTypes.ET_OCCURRED_FATAL_ERROR: return Brushes.Pink;
                    case AztEventTypes.ET_RESETTED_ERROR: return Brushes.Pink;
                    case AztEventTypes.ET_UNEXPECTED_ISSUE_CONFIRM: return Brushes.Blue;
                    case AztEventTypes.ET_UNEXPECTED_ISSUE_START: return Brushes.Lime;
                    case AztEventTypes.ET_OVERFLOW: return Brushes.Blue;
                    default: return Brushes.White;
                }
            }
        }

        public AztEvent Event { get; set; }

        public int Number { get => Event.Number; }   // Номер события

        public string Date { get => Event.Date.ToString("yyyy-MM-dd HH:mm:ss"); }

        public string EventType
        {
            get
            {
                switch (Event.EventType)
                {
                    case AztEventTypes.ET_CHANGED_ADJUSTMENT_RATIO: return "Юстировка";
                    case AztEventTypes.ET_CHANGED_DATETIME: return "Коррекция времени";
                    case AztEventTypes.ET_CHANGED_PARAMETER_VALUE: return "Изменение параметра";
                    case AztEventTypes.ET_OCCURRED_ERROR: return "Ошибка налива";
                    case AztEventTypes.ET_OCCURRED_FATAL_ERROR: return "Критич. ошибка";
                    case AztEventTypes.ET_OVERFLOW: return "Перелив";
                    case AztEventTypes.ET_RESETTED_ERROR: return "Сброс ошибки";
                    case AztEventTypes.ET_UNEXPECTED_ISSUE_CONFIRM: return "Заверш. авар. отпуска";
                    case AztEventTypes.ET_UNEXPECTED_ISSUE_START: return "Начало авар. отпуска";
                    // Any EventType not listed here shows as "x" followed by the enum value's
                    // ToString text, so a new kind still gets a visible label.
                    default: return $"x{Event.EventType}";
                }
            }
        }

        /// <summary>
        /// Returns null for time and parameter changes, so that cell stays empty. Every other kind
        /// is given a side and a hose.
        /// </summary>
        public string Hose
        {
            get
            {
                switch (Event.EventType)
                {                    
                    case AztEventTypes.ET_CHANGED_PARAMETER_VALUE:
                    case AztEventTypes.ET_CHANGED_DATETIME:
                        return null;
                }
                // Channels 0–5 are side A and 6 and above are side B, with the hose numbered 1–6
                // within the side. For example, channel 7 gives side B, hose 7 % 6 + 1 = 2, and
                // channel 3 gives side A, hose 4.
                return $"Ст. {((Event.ChannelNumber >= 6) ? 'B' : 'A')} Рукав: {(Event.ChannelNumber % 6) + 1}";
            }
        }

        public string Description
        {
            get
            {
                switch (Event.EventType)
                {
                    case AztEventTypes.ET_CHANGED_ADJUSTMENT_RATIO:
                        return $"Предыдущее значение {Event.PreviousValue}.\r\nНовое значение: {Event.AlteredValue}";
                    case AztEventTypes.ET_CHANGED_DATETIME:
                        return $"Предыдущее значение {Event.PreviousDate:yyyy-MM-dd HH:mm:ss}.\r\nНовое значение: {Event.AlteredDate:yyyy-MM-dd HH:mm:ss}";
                    case AztEventTypes.ET_CHANGED_PARAMETER_VALUE:
                        // A parameter number with no entry in Descr is shown as a service
                        // parameter with its number, e.g. number 42 becomes "Служебный
                        // параметр(42)".
                        string parameterName = (Models.ParametersDescriptions.Descr.ContainsKey(Event.ParameterNumber) 
                                                     ? Models.ParametersDescriptions.Descr[Event.ParameterNumber] : $"Служебный параметр({Event.ParameterNumber})");
                        return $"{parameterName}.\r\nПредыдущее значение {Event.PreviousValue}.\r\nНовое значение: {Event.AlteredValue}";
                    case AztEventTypes.ET_OCCURRED_ERROR:
                        // An unknown ordinary error code is shown as its number, e.g. code 12
                        // shows "12".
                        return Errors.ContainsKey(Event.ErrorCode) ? Errors[Event.ErrorCode] : Event.ErrorCode.ToString();
                    case AztEventTypes.ET_OCCURRED_FATAL_ERROR:
                        return FatalErrors.ContainsKey(Event.ErrorCode) ? FatalErrors[Event.ErrorCode] : Event.ErrorCode.ToString();
                    case AztEventTypes.ET_OVERFLOW: return $"Перелив. Объем: {Event.Volume}мл";
                    case AztEventTypes.ET_RESETTED_ERROR:
                        // FatalErrors is checked before Errors, so a code found in both, e.g. 3,
                        // shows the FatalErrors text. A code outside both tables shows as its
                        // number.
                        return FatalErrors.ContainsKey(Event.ErrorCode) ? FatalErrors[Event.ErrorCode] : (Errors.ContainsKey(Event.ErrorCode) ? Errors[Event.ErrorCode] : Event.ErrorCode.ToString());
                    case AztEventTypes.ET_UNEXPECTED_ISSUE_CONFIRM:
                        return $"Объём {Event.Volume}мл";
                    // An emergency-issue start has an empty description, while the default branch
                    // below returns null. A view can tell these two cases apart.
                    case AztEventTypes.ET_UNEXPECTED_ISSUE_START: return "";
                    default: return null;
                }

            }
        }
    }
}

/*
 * Holds the editable mode and addresses for up to six units. Each unit has two sides, A and B.
 * EuConfigurationItemVM stores both side addresses in a two-slot Address array. Its current mode
 * decides which address a side exposes, whether that side is visible, and the border thickness
 * drawn for it. Because those values are all computed from _mode, the Mode setter raises change
 * notifications for all of them together. Mode must be set before any other property is read,
 * since every getter dereferences _mode.
 */
using System;
using System.Windows;
using Telrovik.Models;
using Prism.Mvvm;

namespace Telrovik.ViewModels
{
    public class EuConfigurationItemVM : BindableBase
    {
        private EuModeItemVM _mode;
        public EuModeItemVM Mode
        {
            get => _mode;
            set
            {
                _mode = value;
                // Switching to Off clears both addresses through their setters, which store 0 for
                // null. Leaving Off does not bring back the earlier addresses.
                if (_mode.EuMode == EuMode.Off)
                {
                    AddressSideA = null;
                    AddressSideB = null;
                }
                RaisePropertyChanged("Mode");
                RaisePropertyChanged("Enable");
                RaisePropertyChanged("AddressSideA");
                RaisePropertyChanged("AddressSideB");
                RaisePropertyChanged("AddressSideAEnable");
                RaisePropertyChanged("AddressSideBEnable");
                RaisePropertyChanged("ThicknessA");
                RaisePropertyChanged("ThicknessB");
            }
        }
        public bool Enable { get => _mode.EuMode != EuMode.Off; }

        /// <summary>
        /// Slot 0 belongs to side A and slot 1 to side B. A hidden side keeps its stored value;
        /// only the getters mask it.
        /// </summary>
        public int[] Address { get; set; } = new int[2];

        public Nullable<int> AddressSideA
        {
            get
            {
                // Side A is active in Separated and CombineA, so in CombineB this returns null
                // even if Address[0] holds a number.
                if (_mode.EuMode == EuMode.Separated||_mode.EuMode == EuMode.CombineA)
                    return Address[0];
                return null;
            }
            set
            {
                // A cleared field (null) is stored as 0.
                Address[0] = (!value.HasValue) ? 0 : value.Value;
                RaisePropertyChanged("AddressSideA");
            }
        }
        
        public Nullable<int> AddressSideB
        {
            get
            {
                // Side B is active in Separated and CombineB. In CombineA this returns null.
                if (_mode.EuMode == EuMode.Separated || _mode.EuMode == EuMode.CombineB)
                    return Address[1];
                return null;
            }
            set
            {
                Address[1] = (!value.HasValue) ? 0 : value.Value;
                RaisePropertyChanged("AddressSideB");
            }
        }

        public Visibility AddressSideAEnable
        {
            get
            {
                if (_mode.EuMode == EuMode.Separated || _mode.EuMode == EuMode.CombineA)
                    return Visibility.Visible;
                else return Visibility.Hidden;
            }
        }

        public Visibility AddressSideBEnable
        {
            get
            {
                if (_mode.EuMode == EuMode.Separated || _mode.EuMode == EuMode.CombineB)
                    return Visibility.Visible;
                else return Visibility.Hidden;
            }
        }

        public Thickness ThicknessA
        {
            get
            {
                // Off draws a 1-unit right and bottom border. Separated adds a 2-unit bottom edge
                // that pairs with side B's 2-unit top edge, so the two sides look divided.
                // Combined modes draw only the 4-unit right edge.
                if (_mode.EuMode == EuMode.Off) return new Thickness() { Left = 0, Top = 0, Right = 1, Bottom = 1 };
                else if (_mode.EuMode == EuMode.Separated) return new Thickness() { Left = 0, Top = 0, Right = 4, Bottom = 2 };
                else return new Thickness() { Left = 0, Top = 0, Right = 4, Bottom = 0 };
            }
        }
        public Thickness ThicknessB
        {
            get
            {
                if (_mode.EuMode == EuMode.Off) return new Thickness() { Left = 0, Top = 0, Right = 1, Bottom = 0 };
                else if (_mode.EuMode == EuMode.Separated) return new Thickness() { Left = 0, Top = 2, Right = 4, Bottom = 0 };
                else return new Thickness() { Left = 0, Top = 0, Right = 4, Bottom = 0 };
            }
        }
    }

    public class EuConfigurationVM : BindableBase
    {
        private bool _enable;
        public bool Enable
        {
            get => _enable;
            set
            {
                _enable = value;
                RaisePropertyChanged("Enable");
            }
        }
        /// <summary>
        /// The six slots start as null. A caller must fill each slot before a view binds to its
        /// members.
        /// </summary>
        public EuConfigurationItemVM[] Settings { get; set; } = new EuConfigurationItemVM[6];
    }
}

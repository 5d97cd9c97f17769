/*
 * Groups the meal view models for one date. Only IsDragOver raises change notifications; replacing
 * Date or Cells is not announced, though additions and removals inside Cells are observable.
 */
using System;
using System.Collections.ObjectModel;

using GalaSoft.MvvmLight;
using Paprika.Data;

namespace Paprika.ViewModel
{
    public class MealSectionViewModel : ObservableObject
    {
        public DateTime Date { get; set; }
        public ObservableCollection<MealViewModel> Cells { get; set; }

        private bool _IsDragOver;
        public bool IsDragOver 
        {
            get { return _IsDragOver; }
            set 
            { 
                 Set(() => IsDragOver, ref _IsDragOver, value); 
            }
        }

        public MealSectionViewModel(DateTime date)
        {
	        Date = date;
            Cells = new ObservableCollection<MealViewModel>();
            IsDragOver = false;
        }
    }
}

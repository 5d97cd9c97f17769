/*
 * Wraps a Meal for display and reads its type, type text, name and recipe once in the constructor.
 * These properties keep those values if the Meal later changes, and they raise no notifications.
 * Only IsSelected notifies, and Section points back to the owning section view model.
 */
using Paprika.Data;
using System;
using GalaSoft.MvvmLight;
using System.Windows;

namespace Paprika.ViewModel
{
    public class MealViewModel : ObservableObject
    {
        public Meal Meal { get; internal set; }
        public MealType Type { get; internal set; }
        public string TypeString { get; internal set; }
        public string MealName { get; internal set; }
        public Recipe Recipe { get; internal set; }
        public MealSectionViewModel Section { get; internal set; }

        private bool _isSelected;
        public bool IsSelected { get { return _isSelected; } set { Set(() => IsSelected, ref _isSelected, value); } }

        public MealViewModel(Meal meal, MealSectionViewModel section)
        {
            Meal = meal;
            Type = meal.Type;
            TypeString = meal.TypeString;
            MealName = meal.MealName;
            Recipe = meal.Recipe;
            Section = section;
        }
    }
}

#pragma warning disable 1591

namespace DorraTec.Controls {
    
    
    /// <summary>
    /// FormWidgets
    /// </summary>
    public partial class FormWidgets : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector {
        
        #line 9 "..\..\..\Controls\FormWidgets.xaml"
        internal System.Windows.Shapes.Rectangle _MinimizeWidgetRect;
        
        #line default
        #line hidden
        
        #line 10 "..\..\..\Controls\FormWidgets.xaml"
        internal System.Windows.Controls.TextBlock _MinimizeWidget;
        
        #line default
        #line hidden
        
        #line 13 "..\..\..\Controls\FormWidgets.xaml"
        internal System.Windows.Shapes.Rectangle _MaximizeWidgetRect;
        
        #line default
        #line hidden
        
        #line 14 "..\..\..\Controls\FormWidgets.xaml"
        internal System.Windows.Controls.TextBlock _MaximizeWidget;
        
        #line default
        #line hidden
        
        #line 17 "..\..\..\Controls\FormWidgets.xaml"
        internal System.Windows.Shapes.Rectangle _closeWidgetRect;
        
        #line default
        #line hidden
        
        #line 18 "..\..\..\Controls\FormWidgets.xaml"
        internal System.Windows.Controls.TextBlock _closeWidget;
        
        #line default
        #line hidden
        
        #line 21 "..\..\..\Controls\FormWidgets.xaml"
        internal System.Windows.Shapes.Rectangle _aboutWidgetRect;
        
        #line default
        #line hidden
        
        #line 22 "..\..\..\Controls\FormWidgets.xaml"
        internal System.Windows.Controls.TextBlock _aboutWidget;
        
        #line default
        #line hidden
        
        #line 25 "..\..\..\Controls\FormWidgets.xaml"
        internal System.Windows.Controls.TextBlock _updateWidget;
        
        #line default
        #line hidden
        
        private bool _contentLoaded;
        
        /// <summary>
        /// InitializeComponent
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/DorraTec;component/controls/formwidgets.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\..\Controls\FormWidgets.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
            this._MinimizeWidgetRect = ((System.Windows.Shapes.Rectangle)(target));
            
            #line 9 "..\..\..\Controls\FormWidgets.xaml"
            this._MinimizeWidgetRect.MouseEnter += new System.Windows.Input.MouseEventHandler(this.OnWidgetMouseEnter);
            
            #line default
            #line hidden
            
            #line 9 "..\..\..\Controls\FormWidgets.xaml"
            this._MinimizeWidgetRect.MouseLeave += new System.Windows.Input.MouseEventHandler(this.OnWidgetMouseLeave);
            
            #line default
            #line hidden
            return;
            case 2:
            this._MinimizeWidget = ((System.Windows.Controls.TextBlock)(target));
            
            #line 10 "..\..\..\Controls\FormWidgets.xaml"
            this._MinimizeWidget.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.OnWidgetLeftButtonDown);
            
            #line default
            #line hidden
            
            #line 10 "..\..\..\Controls\FormWidgets.xaml"
            this._MinimizeWidget.MouseEnter += new System.Windows.Input.MouseEventHandler(this.OnWidgetMouseEnter);
            
            #line default
            #line hidden
            
            #line 10 "..\..\..\Controls\FormWidgets.xaml"
            this._MinimizeWidget.MouseLeave += new System.Windows.Input.MouseEventHandler(this.OnWidgetMouseLeave);
            
            #line default
            #line hidden
            return;
            case 3:
            this._MaximizeWidgetRect = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 4:
            this._MaximizeWidget = ((System.Windows.Controls.TextBlock)(target));
            
            #line 14 "..\..\..\Controls\FormWidgets.xaml"
            this._MaximizeWidget.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.OnWidgetLeftButtonDown);
            
            #line default
            #line hidden
            
            #line 14 "..\..\..\Controls\FormWidgets.xaml"
            this._MaximizeWidget.MouseEnter += new System.Windows.Input.MouseEventHandler(this.OnWidgetMouseEnter);
            
            #line default
            #line hidden
            
            #line 14 "..\..\..\Controls\FormWidgets.xaml"
            this._MaximizeWidget.MouseLeave += new System.Windows.Input.MouseEventHandler(this.OnWidgetMouseLeave);
            
            #line default
            #line hidden
            return;
            case 5:
            this._closeWidgetRect = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 6:
            this._closeWidget = ((System.Windows.Controls.TextBlock)(target));
            
            #line 18 "..\..\..\Controls\FormWidgets.xaml"
            this._closeWidget.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.OnWidgetLeftButtonDown);
            
            #line default
            #line hidden
            
            #line 18 "..\..\..\Controls\FormWidgets.xaml"
            this._closeWidget.MouseEnter += new System.Windows.Input.MouseEventHandler(this.OnWidgetMouseEnter);
            
            #line default
            #line hidden
            
            #line 18 "..\..\..\Controls\FormWidgets.xaml"
            this._closeWidget.MouseLeave += new System.Windows.Input.MouseEventHandler(this.OnWidgetMouseLeave);
            
            #line default
            #line hidden
            return;
            case 7:
            this._aboutWidgetRect = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 8:
            this._aboutWidget = ((System.Windows.Controls.TextBlock)(target));
            
            #line 22 "..\..\..\Controls\FormWidgets.xaml"
            this._aboutWidget.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.OnWidgetLeftButtonDown);
            
            #line default
            #line hidden
            
            #line 22 "..\..\..\Controls\FormWidgets.xaml"
            this._aboutWidget.MouseEnter += new System.Windows.Input.MouseEventHandler(this.OnWidgetMouseEnter);
            
            #line default
            #line hidden
            
            #line 22 "..\..\..\Controls\FormWidgets.xaml"
            this._aboutWidget.MouseLeave += new System.Windows.Input.MouseEventHandler(this.OnWidgetMouseLeave);
            
            #line default
            #line hidden
            return;
            case 9:
            this._updateWidget = ((System.Windows.Controls.TextBlock)(target));
            
            #line 25 "..\..\..\Controls\FormWidgets.xaml"
            this._updateWidget.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.OnWidgetLeftButtonDown);
            
            #line default
            #line hidden
            return;
            }
            this._contentLoaded = true;
        }
    }
}

#pragma warning restore 1591

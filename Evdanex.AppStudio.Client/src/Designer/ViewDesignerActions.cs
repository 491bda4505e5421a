using System.Windows.Input;

namespace Evdanex.AppStudio.Client.Designer
{
    /// <summary>
    /// The move commands a designed view element offers; a null command means that move is not
    /// offered for the element.
    /// </summary>
    public class ViewDesignerActions
    {
        public ICommand MoveLeft { get; set; }
        public ICommand MoveRight { get; set; }
        public ICommand MoveUp { get; set; }
        public ICommand MoveDown { get; set; }
    }
}

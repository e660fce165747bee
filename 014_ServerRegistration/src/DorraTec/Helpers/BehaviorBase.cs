namespace DorraTec.Helpers
{
    /// <summary>
    /// Behaviour added to an element: Attach hands it the element and runs its Initialize.
    /// </summary>
    public abstract class BehaviorBase<T> where T : System.Windows.DependencyObject
    {
        public T AssociatedObject { get; private set; }

        public void Attach(T element)
        {
            AssociatedObject = element;
            Initialize();
        }

        protected abstract void Initialize();
    }
}

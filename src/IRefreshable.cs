namespace BootTask.Server
{
    public interface IRefreshable
    {
        void Refresh();
    }
}

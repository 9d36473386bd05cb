namespace PcCleaner
{
}

namespace CysaRa.Content
{
}

namespace MyPhone.Notifications
{
}

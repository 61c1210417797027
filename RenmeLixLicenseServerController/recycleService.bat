net stop "RenmeLix License Server"
net start "RenmeLix License Server"

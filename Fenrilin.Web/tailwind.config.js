module.exports = {
  content: ['../Fenrilin/src/**/*.cs', './wwwroot/index.html'],
  theme: {
    extend: {
      colors: { 'orange-light': '#FEBB46', 'orange-dark': '#F78380' },
    },
  },
};
